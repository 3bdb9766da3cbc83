/*
 * Declares the shared shape of parsed items: byte size, serialized bytes and a readable
 * description.
 */
namespace CommandArguments
{
    public abstract class Element
    {
        #region Public

        public abstract int Size { get; }

        public abstract byte[] ToBytes { get; }

        public abstract string Describe { get; }

        protected Element()
        {
        }

        #endregion
    }
}
