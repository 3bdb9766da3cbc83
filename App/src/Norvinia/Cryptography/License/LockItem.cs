/*
 * Pairs an Id and a Value with a Fixed flag; the two three-argument constructors set the same
 * fields and differ only in argument order.
 */
namespace Norvinia.Cryptography.License
{
    public class LockItem
    {
        public string Id = "";

        public string Value = "";

        public bool Fixed;

        public LockItem()
        {
        }

        public LockItem(string id_in, string value_in, bool fixed_in)
        {
            this.Id = id_in;
            this.Value = value_in;
            this.Fixed = fixed_in;
        }

        public LockItem(string id_in, bool fixed_in, string value_in)
        {
            this.Id = id_in;
            this.Value = value_in;
            this.Fixed = fixed_in;
        }
    }
}
