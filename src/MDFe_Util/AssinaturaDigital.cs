/*
 * Signs one element of an XML string in XML-DSig form with a certificate's private key and puts
 * the Signature element right after that element, as its sibling. Assinar reports through its
 * return code and two public fields: 0 fills XMLStringAssinado, and codes 1 to 4 fill
 * mensagemResultado. Neither field is cleared at the start of a call, so after a failure
 * XMLStringAssinado still holds an earlier result.
 */
using System;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace MDFe_Util
{
    public class AssinaturaDigital
    {
        public string XMLStringAssinado;             // XML assinado
        public string mensagemResultado;             // Motivo da falha

        // Assina o elemento RefUri (infMDFe, infEvento) com RSA-SHA1 e digest SHA-1, conforme o leiaute do MDF-e
        public int Assinar(string XMLString, string RefUri, X509Certificate2 X509Cert)
        {
            try
            {
                if (X509Cert == null || !X509Cert.HasPrivateKey)
                {
                    mensagemResultado = "Certificado digital não informado ou sem chave privada";
                    return 1;
                }

                XmlDocument doc = new XmlDocument();
                // Whitespace is dropped on load, so both the digest and the returned OuterXml are
                // computed over the text without indentation.
                doc.PreserveWhitespace = false;
                doc.LoadXml(XMLString);

                // Matches on the qualified tag name. A lot holding two infMDFe elements finds 2
                // and returns code 3.
                XmlNodeList elementos = doc.GetElementsByTagName(RefUri);
                if (elementos.Count != 1)
                {
                    mensagemResultado = "A tag " + RefUri + " deve existir uma única vez no XML (encontradas: " + elementos.Count + ")";
                    return 3;
                }
                XmlElement elemento = (XmlElement)elementos[0];

                SignedXml signedXml = new SignedXml(doc);
                signedXml.SigningKey = X509Cert.PrivateKey;
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                // The URI is "#" plus the element's Id, which SignedXml resolves back to this
                // element when it computes the digest.
                Reference reference = new Reference("#" + elemento.GetAttribute("Id"));
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                // The enveloped transform keeps the Signature out of its own digest, and C14N
                // canonicalization follows it.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(X509Cert));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();
                // ImportNode is needed because GetXml returns a node that belongs to another
                // document. Signing the root element would add a second root, which throws and
                // ends in code 4.
                elemento.ParentNode.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), elemento);

                XMLStringAssinado = doc.OuterXml;
                return 0;
            }
            catch (XmlException e)
            {
                // Only parse errors from LoadXml are expected here; any other error, such as an
                // unusable key, returns 4.
                mensagemResultado = "XML mal formado: " + e.Message;
                return 2;
            }
            catch (Exception e)
            {
                mensagemResultado = "Erro ao assinar: " + e.Message;
                return 4;
            }
        }
    }
}
