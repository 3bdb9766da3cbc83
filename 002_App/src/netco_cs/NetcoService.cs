using Norvinia.Configuration;

namespace netco
{
    /// <summary>
    /// The worker of NETCO CS: answers the requests of the HTTP interface (status, shutdown and the ones its base maps).
    /// </summary>
    public class NetcoService : NetcoServiceBase
    {
        protected override void Init()
        {
            base.Init();
            _servicename = Core.ComponentName;
        }

        public NetcoService(IchInterface ichIf, FlexSettings settings) : base(ichIf, settings)
        {
        }
    }
}
