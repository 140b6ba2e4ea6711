using System;

namespace DorreTor.eDocLib
{
    /// <summary>
    /// Raised when a container cannot be read or a file cannot go into it.
    /// </summary>
    [Serializable]
    public class EDocException : Exception
    {
        public EDocException(string message) : base(message) { }
        public EDocException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Texts of the container's errors.
    /// </summary>
    public static class EDocMessages
    {
        public const string Sign_InvalidFile = "The file cannot be added to the eDoc container: its name is empty, invalid or already used, or the container is already signed.";
        public const string Sign_NoFiles = "The eDoc container holds no files to sign.";
        public const string Sign_NoPrivateKey = "The signing certificate has no usable private key.";
        public const string Sign_NoTimeStampUrl = "A BEST signature needs a time-stamp server URL.";
        public const string Sign_TimeStampRefused = "The time-stamp server did not grant a time-stamp: {0}";
        public const string Open_InvalidContainer = "The data is not an eDoc container.";
        public const string Verify_NoSignatures = "The eDoc container holds no signatures.";
    }
}
