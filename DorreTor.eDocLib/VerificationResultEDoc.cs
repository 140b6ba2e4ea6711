using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DorreTor.eDocLib
{
    /// <summary>
    /// Outcome of verifying every signature of a container: one action per signature, each with
    /// one nested action per check. The container is valid when it has signatures and every
    /// check passed.
    /// </summary>
    public class VerificationResultEDoc
    {
        internal const string Valid = "VALID";
        internal const string Invalid = "INVALID";
        private const string JsonNamespace = "http://james.newtonking.com/projects/json";

        private readonly List<VerificationAction> _signatures;
        private readonly DateTime _verificationTime = DateTime.UtcNow;

        internal VerificationResultEDoc(List<VerificationAction> signatures)
        {
            _signatures = signatures;
        }

        /// <summary>
        /// The report as XML rooted at eDocVerification: result (@status, @message),
        /// verificationTime and details holding the action tree (@id, @object, verificationTime,
        /// result, nested actions). Each action carries json:Array="true", so that a single action
        /// still turns into a list when the XML is converted to JSON.
        /// </summary>
        public XmlDocument ToXml()
        {
            var doc = new XmlDocument();
            var root = (XmlElement)doc.AppendChild(doc.CreateElement("eDocVerification"));
            root.SetAttribute("xmlns:json", JsonNamespace);
            var failures = _signatures.SelectMany(signature => signature.Failures(signature.Object)).ToList();
            var message = _signatures.Count == 0 ? EDocMessages.Verify_NoSignatures
                : failures.Count == 0 ? $"All {_signatures.Count} signature(s) are valid."
                : string.Join("; ", failures);
            root.AppendChild(Result(doc, _signatures.Count > 0 && failures.Count == 0, message));
            root.AppendChild(Time(doc, _verificationTime));
            var details = root.AppendChild(doc.CreateElement("details"));
            foreach (var signature in _signatures)
                details.AppendChild(ToXml(doc, signature));
            return doc;
        }

        private XmlElement ToXml(XmlDocument doc, VerificationAction action)
        {
            var element = doc.CreateElement("action");
            var array = doc.CreateAttribute("json", "Array", JsonNamespace);
            array.Value = "true";
            element.Attributes.Append(array);
            element.SetAttribute("id", action.Id);
            element.SetAttribute("object", action.Object);
            element.AppendChild(Time(doc, _verificationTime));
            element.AppendChild(Result(doc, action.IsValid, action.Message));
            foreach (var child in action.Children)
                element.AppendChild(ToXml(doc, child));
            return element;
        }

        private static XmlElement Result(XmlDocument doc, bool valid, string message)
        {
            var result = doc.CreateElement("result");
            result.SetAttribute("status", valid ? Valid : Invalid);
            result.SetAttribute("message", message);
            return result;
        }

        private static XmlElement Time(XmlDocument doc, DateTime time)
        {
            var element = doc.CreateElement("verificationTime");
            element.InnerText = time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            return element;
        }
    }

    /// <summary>
    /// One check, or one signature with its checks as children; a parent is valid when all its
    /// children are.
    /// </summary>
    internal class VerificationAction
    {
        private readonly bool _valid;

        internal VerificationAction(string id, string obj, bool valid, string message, List<VerificationAction> children = null)
        {
            Id = id;
            Object = obj;
            _valid = valid;
            Message = message;
            Children = children ?? new List<VerificationAction>();
        }

        internal string Id { get; }
        internal string Object { get; }
        internal string Message { get; }
        internal List<VerificationAction> Children { get; }
        internal bool IsValid => _valid && Children.All(child => child.IsValid);

        /// <summary>
        /// The failed checks below this action as "S1 FileDigest a.txt: message" ("S1
        /// SignatureValue: message" for checks of the signature itself).
        /// </summary>
        internal IEnumerable<string> Failures(string signatureId)
        {
            if (Children.Count == 0)
                return IsValid ? Enumerable.Empty<string>()
                    : new[] { Object == signatureId ? $"{signatureId} {Id}: {Message}" : $"{signatureId} {Id} {Object}: {Message}" };
            return Children.SelectMany(child => child.Failures(signatureId));
        }
    }
}
