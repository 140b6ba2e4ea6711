/*
 * Builds and checks XAdES signatures over a container's files. Create builds the
 * QualifyingProperties in a detached holder element, lets a SignedXml subclass resolve the
 * SignedProperties Id inside it, computes the signature, moves the result into a fresh document
 * and, at BEST, appends a time-stamp token requested over the canonical SignatureValue. Verify
 * reads one stored signature back and runs each check through Check, which turns any exception
 * into an invalid action, so one failing check never stops the rest. Canonicalize serves both
 * directions: the SignedProperties digest, the SignedInfo hash and the time-stamp imprint are all
 * taken over its output, so signing and verifying hash the same bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using AlgorithmManagerLayer;
using DorreTor.Tsa.Client;
using DorreTor.TsaBase;
using DorreTor.UtilAsn1Codec;

namespace DorreTor.eDocLib
{
    /// <summary>
    /// Makes and checks the XAdES signatures of a container through XML-DSig (SignedXml): one
    /// reference per file with the digest of its bytes, one to the SignedProperties (signing time
    /// and the signing certificate's digest), and at level BEST a SignatureTimeStamp over the
    /// SignatureValue as an unsigned property. Everything is canonicalized with exclusive C14N.
    /// </summary>
    internal static class XadesSignature
    {
        private const string Ds = SignedXml.XmlDsigNamespaceUrl;
        private const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
        private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";
        /// <summary>
        /// Relative to the Signature element and ending in "/", so callers append the rest of the
        /// path; AddTimeStamp trims the slash to select QualifyingProperties itself.
        /// </summary>
        private const string PropertiesPath = "ds:Object/xades:QualifyingProperties/";
        /// <summary>
        /// CMS SignedData content type; DecodeToken requires a time-stamp token's ContentInfo to
        /// carry it.
        /// </summary>
        private static readonly ObjectId SignedDataOid = new ObjectId("1.2.840.113549.1.7.2");

        internal static XmlNamespaceManager Namespaces(XmlDocument doc)
        {
            // The prefixes serve only the XPath queries, which match by namespace URI, so a
            // signature written with other prefixes still resolves.
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", Ds);
            ns.AddNamespace("xades", Xades);
            return ns;
        }

        /// <summary>
        /// Signs the files with the signing certificate's key, with the digest and signature
        /// methods that AlgorithmManager has chosen; returns the signature part's bytes.
        /// </summary>
        internal static byte[] Create(string id, IEnumerable<SignedFiles> files, SignatureOptions options, string timeStampUrl)
        {
            var certificate = options.SigningCertificate;
            // Whitespace is kept as written, so text nodes survive into the serialized part and
            // into the canonical forms hashed from it.
            var doc = new XmlDocument { PreserveWhitespace = true };
            // The holder is never attached to the document; it only groups QualifyingProperties so
            // that its ChildNodes can become the ds:Object content.
            var holder = doc.CreateElement("holder");
            var signedProperties = SignedProperties(Add(holder, Xades, "QualifyingProperties"), id, certificate);
            // The SignedProperties live only in the holder while the signature is computed, so
            // XadesSignedXml is needed to resolve their "#...-SignedProperties" reference.
            var signedXml = new XadesSignedXml(doc, signedProperties) { SigningKey = certificate.GetRSAPrivateKey() };
            // This Id is what QualifyingProperties/@Target points at, and the prefix of the
            // SignedProperties and time-stamp Ids.
            signedXml.Signature.Id = id;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            // Verify accepts only these two signature methods and rejects any other URL.
            signedXml.SignedInfo.SignatureMethod = AlgorithmManager.IsSHA256 ? AlgorithmManager.RsaSHA256Url : SignedXml.XmlDsigRSASHA1Url;
            foreach (var file in files)
            {
                // A stream reference digests the bytes given; its URI names the file's part.
                signedXml.AddReference(new Reference(new MemoryStream(file.Bytes))
                {
                    Uri = OpenXMLFileProvider.PartName(file.Name),
                    DigestMethod = AlgorithmManager.RequiredAlgorithm
                });
            }
            // The reference targets the Id set in SignedProperties, e.g. "#S1-SignedProperties"
            // for id "S1"; its Type is how Verify finds it among the references.
            var properties = new Reference("#" + signedProperties.GetAttribute("Id"))
            {
                Type = SignedPropertiesType,
                DigestMethod = AlgorithmManager.RequiredAlgorithm
            };
            // The digest is over the exclusive canonical form, which Verify recomputes with
            // Canonicalize on the stored element.
            properties.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(properties);
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            // Placing QualifyingProperties inside ds:Object is what gives PropertiesPath its
            // leading ds:Object/ step.
            signedXml.AddObject(new DataObject { Data = holder.ChildNodes });
            signedXml.ComputeSignature();

            // The signature becomes the document element; the time-stamp is added only after this,
            // because it covers the final SignatureValue.
            var signature = (XmlElement)doc.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            if (options.Level == SignatureLevel.BEST)
                AddTimeStamp(signature, id, options.TsaCertificate, timeStampUrl);
            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }

        /// <summary>
        /// Checks one signature against the container's files: its signature value, its signing
        /// certificate and signed properties, every file's digest (a file it does not cover, or a
        /// signed file that is gone, fails), and its time-stamp's imprint and signature if it has
        /// one.
        /// </summary>
        internal static VerificationAction Verify(EdocSignatureSection section, IList<SignedFiles> files)
        {
            var id = section.Id;
            var ns = Namespaces(section.Xml);
            var signature = section.Xml.DocumentElement;
            var signedInfo = (XmlElement)signature.SelectSingleNode("ds:SignedInfo", ns);
            var signatureValue = (XmlElement)signature.SelectSingleNode("ds:SignatureValue", ns);
            // Without SignedInfo the list is empty and the SignatureValue check fails inside Check
            // instead of throwing out of Verify.
            var references = signedInfo?.SelectNodes("ds:Reference", ns).Cast<XmlElement>().ToList() ?? new List<XmlElement>();
            var certificate = section.SigningCertificate;

            // Three signature-level checks always run; file, missing-file and time-stamp checks
            // are appended below.
            var checks = new List<VerificationAction>
            {
                Check("SignatureValue", id, () =>
                {
                    Require(certificate != null, "The signature holds no signing certificate.");
                    // Only exclusive C14N and RSA with SHA-1 or SHA-256 are accepted; anything
                    // else fails this check with a message naming the URL.
                    var c14n = signedInfo.SelectSingleNode("ds:CanonicalizationMethod/@Algorithm", ns)?.Value;
                    Require(c14n == SignedXml.XmlDsigExcC14NTransformUrl, $"Unknown canonicalization method {c14n}.");
                    var method = signedInfo.SelectSingleNode("ds:SignatureMethod/@Algorithm", ns)?.Value;
                    var hashName = method == AlgorithmManager.RsaSHA256Url ? HashAlgorithmName.SHA256
                        : method == SignedXml.XmlDsigRSASHA1Url ? HashAlgorithmName.SHA1
                        : throw new EDocException($"Unknown signature method {method}.");
                    using (var hash = HashAlgorithm.Create(hashName.Name))
                    {
                        // SignedInfo is canonicalized on its own, hashed, and checked against the
                        // base64 SignatureValue with PKCS#1 v1.5 padding, the padding SignedXml
                        // uses for RSA signing.
                        Require(certificate.GetRSAPublicKey().VerifyHash(hash.ComputeHash(Canonicalize(signedInfo)),
                            Convert.FromBase64String(signatureValue.InnerText), hashName, RSASignaturePadding.Pkcs1),
                            "The signature value does not match the signed data.");
                    }
                    return $"The signature value is valid for {certificate.Subject}.";
                }),
                Check("SigningCertificate", id, () =>
                {
                    // DigestMatches picks the hash from the CertDigest's own DigestMethod, so
                    // SHA-1 and SHA-256 certificate digests both verify.
                    var digest = (XmlElement)signature.SelectSingleNode(PropertiesPath
                        + "xades:SignedProperties/xades:SignedSignatureProperties/xades:SigningCertificate/xades:Cert/xades:CertDigest", ns);
                    Require(certificate != null && digest != null && DigestMatches(digest, certificate.RawData),
                        "The signing certificate is not the one named in the signed properties.");
                    return $"The signing certificate (serial {certificate.SerialNumber}) is the one named in the signed properties.";
                }),
                Check("SignedProperties", id, () =>
                {
                    // The reference is found by Type, then the properties whose "#"+Id equals its
                    // URI; an unreferenced SignedProperties, or a Type reference pointing
                    // elsewhere, gives null and fails.
                    var reference = references.FirstOrDefault(r => r.GetAttribute("Type") == SignedPropertiesType);
                    var properties = signature.SelectNodes(PropertiesPath + "xades:SignedProperties", ns).Cast<XmlElement>()
                        .FirstOrDefault(p => reference != null && "#" + p.GetAttribute("Id") == reference.GetAttribute("URI"));
                    Require(properties != null, "The signed properties are not signed.");
                    Require(DigestMatches(reference, Canonicalize(properties)), "The signed properties have changed since they were signed.");
                    return $"The signing time {section.SigningTime:yyyy-MM-dd HH:mm:ss} UTC and the signing certificate are signed.";
                })
            };

            // A Reference without a URI attribute reads as "", which does not start with "#", so
            // it counts as a file reference.
            var fileReferences = references.Where(r => !r.GetAttribute("URI").StartsWith("#")).ToList();
            foreach (var file in files)
            {
                // Looked up by the same PartName mapping Create used for the URI; a null result
                // fails the check below as not covered.
                var reference = fileReferences.FirstOrDefault(r => r.GetAttribute("URI") == OpenXMLFileProvider.PartName(file.Name));
                checks.Add(Check("FileDigest", file.Name, () =>
                {
                    Require(reference != null, "The file is not covered by the signature.");
                    Require(DigestMatches(reference, file.Bytes), "The file has changed since it was signed.");
                    return "The file is unchanged since it was signed.";
                }));
            }
            // The reverse direction: a file reference matching no container file fails outright;
            // its URI is unescaped for display, so "%20" shows as a space.
            foreach (var reference in fileReferences.Where(r => files.All(f => OpenXMLFileProvider.PartName(f.Name) != r.GetAttribute("URI"))))
                checks.Add(new VerificationAction("FileDigest", Uri.UnescapeDataString(reference.GetAttribute("URI")), false, "The signed file is missing from the container."));

            // A BES signature has no token, so no time-stamp checks are added.
            var stamp = signature.SelectSingleNode(PropertiesPath
                + "xades:UnsignedProperties/xades:UnsignedSignatureProperties/xades:SignatureTimeStamp/xades:EncapsulatedTimeStamp", ns);
            if (stamp != null)
            {
                checks.Add(Check("TimeStampImprint", id, () =>
                {
                    var token = DecodeToken(Convert.FromBase64String(stamp.InnerText));
                    var algorithm = token.Imprint.AlgorithmId;
                    // The imprint's OID is mapped to a digest URL for HashFor; an unknown OID is
                    // passed as its text, which HashFor rejects and the check fails.
                    using (var hash = HashFor(algorithm.Equals(ObjectId.Sha256) ? AlgorithmManager.SHA256Url
                        : algorithm.Equals(ObjectId.Sha1) ? AlgorithmManager.SHA1Url : algorithm.ToString()))
                    {
                        // The imprint must equal the hash of the canonical SignatureValue, the
                        // same bytes AddTimeStamp hashed when it requested the token.
                        Require(hash.ComputeHash(Canonicalize(signatureValue)).SequenceEqual(token.Imprint.HashedMessage),
                            "The time-stamp is not over this signature value.");
                    }
                    return $"The time-stamp of {token.Time:yyyy-MM-dd HH:mm:ss} UTC is over the signature value.";
                }));
                checks.Add(Check("TimeStampSignature", id, () =>
                {
                    var cms = new SignedCms();
                    cms.Decode(Convert.FromBase64String(stamp.InnerText));
                    // With true only the CMS signature is checked, not the chain of the time-stamp
                    // server's certificate.
                    cms.CheckSignature(true);
                    return $"The time-stamp is signed by {cms.SignerInfos[0].Certificate.Subject}.";
                }));
            }

            var signer = certificate?.Subject ?? "an unknown signer";
            var message = checks.All(check => check.IsValid)
                ? $"Signed by {signer} at {section.SigningTime:yyyy-MM-dd HH:mm:ss} UTC."
                : $"The signature of {signer} is invalid.";
            // The parent is created valid; IsValid then makes it invalid as soon as any child
            // check failed.
            return new VerificationAction("Signature", id, true, message, checks);
        }

        /// <summary>
        /// Exclusive C14N of an element alone. Its OuterXml declares every namespace that it
        /// uses, which is all that exclusive C14N renders, so it canonicalizes as in place.
        /// </summary>
        internal static byte[] Canonicalize(XmlElement element)
        {
            // No resolver, so loading fetches no external resources.
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(element.OuterXml);
            var transform = new XmlDsigExcC14NTransform();
            // Exclusive C14N renders only the namespaces an element uses, so the copy loaded from
            // OuterXml yields the same bytes as the element in its original document.
            transform.LoadInput(doc);
            using (var output = (Stream)transform.GetOutput(typeof(Stream)))
            using (var bytes = new MemoryStream())
            {
                output.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        private static XmlElement SignedProperties(XmlElement qualifying, string id, X509Certificate2 certificate)
        {
            // Declares the ds prefix once on QualifyingProperties for the ds elements written
            // below it.
            qualifying.SetAttribute("xmlns:ds", Ds);
            qualifying.SetAttribute("Target", "#" + id);
            var signedProperties = Add(qualifying, Xades, "SignedProperties");
            signedProperties.SetAttribute("Id", id + "-SignedProperties");
            var signatureProperties = Add(signedProperties, Xades, "SignedSignatureProperties");
            Add(signatureProperties, Xades, "SigningTime", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
            var cert = Add(Add(signatureProperties, Xades, "SigningCertificate"), Xades, "Cert");
            var digest = Add(cert, Xades, "CertDigest");
            // The DigestMethod written here is what Verify reads to choose the hash for the
            // CertDigest comparison.
            Add(digest, Ds, "DigestMethod").SetAttribute("Algorithm", AlgorithmManager.RequiredAlgorithm);
            using (var hash = AlgorithmManager.GetHashAlgorithm())
            {
                // The digest is over the certificate's DER encoding, the same RawData that Verify
                // hashes.
                Add(digest, Ds, "DigestValue", Convert.ToBase64String(hash.ComputeHash(certificate.RawData)));
            }
            // For serial bytes {0x01, 0x80} BigInteger alone reads -32767; with the trailing zero
            // {0x01, 0x80, 0x00} it reads 32769.
            var issuerSerial = Add(cert, Xades, "IssuerSerial");
            Add(issuerSerial, Ds, "X509IssuerName", certificate.Issuer);
            // GetSerialNumber is little-endian; the trailing zero keeps the number positive.
            Add(issuerSerial, Ds, "X509SerialNumber", new BigInteger(certificate.GetSerialNumber().Concat(new byte[] { 0 }).ToArray()).ToString());
            return signedProperties;
        }

        /// <summary>
        /// Asks the time-stamp server for a token over the canonical SignatureValue and adds it
        /// as the signature's SignatureTimeStamp.
        /// </summary>
        private static void AddTimeStamp(XmlElement signature, string id, X509Certificate2 clientCertificate, string url)
        {
            var ns = Namespaces(signature.OwnerDocument);
            byte[] imprint;
            using (var hash = AlgorithmManager.GetHashAlgorithm())
            {
                // The imprint is the hash of the canonical SignatureValue, which the
                // TimeStampImprint check rehashes.
                imprint = hash.ComputeHash(Canonicalize((XmlElement)signature.SelectSingleNode("ds:SignatureValue", ns)));
            }
            // GetTsaResponse disposes its reply; QueryTsaServer leaves the response open, so
            // the connections to one server run out after two queries.
            var client = new TsaClient(new Uri(url)) { ClientCert = clientCertificate };
            // CertificateRequired asks the server to include its certificate, which the
            // TimeStampSignature check reads from the signer info.
            var response = client.GetTsaResponse(new TsaRequest(new TsaMessageImprint(imprint)) { CertificateRequired = true });
            // A refused request throws out of Create, so no signature part is produced.
            if (!response.Success)
                throw new EDocException(string.Format(EDocMessages.Sign_TimeStampRefused, response.FailureType));

            // UnsignedProperties sit beside SignedProperties and no reference covers them, so
            // adding them after signing leaves the signature value valid.
            var unsigned = Add(Add(signature.SelectSingleNode(PropertiesPath.TrimEnd('/'), ns), Xades, "UnsignedProperties"),
                Xades, "UnsignedSignatureProperties");
            var stamp = Add(unsigned, Xades, "SignatureTimeStamp");
            stamp.SetAttribute("Id", id + "-TimeStamp");
            // Records that the imprint was taken over the exclusive canonical SignatureValue.
            Add(stamp, Ds, "CanonicalizationMethod").SetAttribute("Algorithm", SignedXml.XmlDsigExcC14NTransformUrl);
            Add(stamp, Xades, "EncapsulatedTimeStamp", Convert.ToBase64String(response.SignedData.ToTimeStampToken()));
        }

        private static TsaSignedData DecodeToken(byte[] token)
        {
            // The token is a ContentInfo SEQUENCE: the content type OID, then the SignedData
            // inside an explicit [0] tag, which is skipped before decoding.
            var buffer = new Asn1Block(token, token.Length);
            var contentInfo = new Asn1SequenceDecoder(buffer);
            Require(buffer.ReadOid().Equals(SignedDataOid), "The time-stamp is not a signed-data token.");
            buffer.SkipTag(Asn1Tag.Cons0);
            var signedData = new TsaSignedData();
            signedData.Decode(buffer);
            contentInfo.End();
            return signedData;
        }

        private static bool DigestMatches(XmlElement holder, byte[] data)
        {
            var ns = Namespaces(holder.OwnerDocument);
            // The holder is a ds:Reference or a CertDigest; both carry DigestMethod and
            // DigestValue, and a missing DigestValue throws, failing the enclosing check.
            using (var hash = HashFor(holder.SelectSingleNode("ds:DigestMethod/@Algorithm", ns)?.Value))
            {
                return hash.ComputeHash(data).SequenceEqual(Convert.FromBase64String(holder.SelectSingleNode("ds:DigestValue", ns).InnerText));
            }
        }

        /// <summary>
        /// A missing DigestMethod arrives as null and, like any other URL, is refused.
        /// </summary>
        private static HashAlgorithm HashFor(string digestMethod)
        {
            if (digestMethod == AlgorithmManager.SHA256Url)
                return SHA256.Create();
            if (digestMethod == AlgorithmManager.SHA1Url)
                return SHA1.Create();
            throw new EDocException($"Unknown digest method {digestMethod}.");
        }

        /// <summary>
        /// Runs one check: valid with the message it returns, invalid with the message of what
        /// it threw.
        /// </summary>
        private static VerificationAction Check(string id, string obj, Func<string> check)
        {
            try
            {
                // Every exception, including null references from absent elements, becomes an
                // invalid action carrying the exception's message.
                return new VerificationAction(id, obj, true, check());
            }
            catch (Exception ex)
            {
                return new VerificationAction(id, obj, false, ex.Message);
            }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
                throw new EDocException(message);
        }

        private static XmlElement Add(XmlNode parent, string ns, string name, string text = null)
        {
            var doc = parent as XmlDocument ?? parent.OwnerDocument;
            // The prefix follows the namespace: ds for XML-DSig, xades for everything else.
            var element = doc.CreateElement(ns == Ds ? "ds" : "xades", name, ns);
            if (text != null)
                element.InnerText = text;
            parent.AppendChild(element);
            return element;
        }

        /// <summary>
        /// Finds the SignedProperties, which sit in the signature's Object and not yet in the
        /// document while the signature is computed.
        /// </summary>
        private sealed class XadesSignedXml : SignedXml
        {
            private readonly XmlElement _signedProperties;

            internal XadesSignedXml(XmlDocument doc, XmlElement signedProperties) : base(doc)
            {
                _signedProperties = signedProperties;
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                // Only the SignedProperties' own Id is answered from the detached element; every
                // other Id is looked up in the document as usual.
                return idValue == _signedProperties.GetAttribute("Id") ? _signedProperties : base.GetIdElement(document, idValue);
            }
        }
    }
}
