/*
 * Holds the object identifiers shared by the time-stamp encoders and decoders, and maps a digest
 * algorithm identifier to a hash implementation.
 */
using DorreTor.UtilAsn1Codec;
using System.Security.Cryptography;

namespace DorreTor.TsaBase
{
  internal class TsaBaseUtil
  {
    public static ObjectId SignedDataOid = new ObjectId(new[] { 1, 2, 840, 113549, 1, 7, 2 });
    public static ObjectId TimestampInfoOid = new ObjectId(new[] { 1, 2, 840, 113549, 1, 9, 16, 1, 4 });
    public static ObjectId AttrContentTypeOid = new ObjectId(new[] { 1, 2, 840, 113549, 1, 9, 3 });
    public static ObjectId MessageDigestOid = new ObjectId(new[] { 1, 2, 840, 113549, 1, 9, 4 });
    public static ObjectId SigningCertificateOid = new ObjectId(new[] { 1, 2, 840, 113549, 1, 9, 16, 2, 12 });

    /// <summary>
    /// Both the SHA-1 and the RSA-with-SHA-1 identifiers give SHA-1. Any identifier other than
    /// those and SHA-256 throws TsaConfigurationException. The caller owns the returned instance
    /// and disposes it, as TsaSignedData does with using.
    /// </summary>
    public static HashAlgorithm MakeHashAlgorithm(ObjectId algOid) {
      if (algOid.Equals(ObjectId.Sha1) || algOid.Equals(ObjectId.RsaWithSha1))
        return new SHA1Managed();

      if (algOid.Equals(ObjectId.Sha256))
        return new SHA256Managed();

      throw new TsaConfigurationException("Unknown hash algorithm: {0}", algOid.ToString());
    }
  }
}
