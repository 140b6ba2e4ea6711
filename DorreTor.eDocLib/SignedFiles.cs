namespace DorreTor.eDocLib
{
    /// <summary>
    /// One file held in an eDoc container: its name in the container and its content.
    /// </summary>
    public class SignedFiles
    {
        public string Name { get; set; }
        public byte[] Bytes { get; set; }
    }
}
