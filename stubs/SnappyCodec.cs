// Stand-in for the Snappy package that Worker was written against, which no registry here serves.
// It keeps that package's namespace and call, and hands the compression on to the Snappier package.
namespace Snappy
{
    public static class SnappyCodec
    {
        /// <summary>
        /// Returns the input in the raw Snappy block format.
        /// </summary>
        public static byte[] Compress(byte[] input) => Snappier.Snappy.CompressToArray(input);
    }
}
