/*
 * xUnit tests for MDFe_Util that share one Ambiente per test class through IClassFixture, so the
 * certificate and the local server are set up once. Signing and certificate tests call the library
 * directly. Service tests run Exemplo.exe as a separate process, through mono when running on
 * Mono, with the request written to msgDados.xml, and parse its standard output.
 * MDFe_AutorizadoConsultadoEEncerrado chains the services: the receipt number from Recepcao feeds
 * RetRecepcao, and the protocol number from there goes into the closing event. It then checks that
 * the consultations give other codes after the closing.
 */
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace MDFe_Util.Tests
{
    public class MDFe_UtilTestes : IClassFixture<Ambiente>
    {
        const string NS = "http://www.portalfiscal.inf.br/mdfe";
        /// <summary>
        /// The tests expect this key in the signed reference ("#MDFe" + Chave) and in the chMDFe
        /// returned by ConsNaoEnc.
        /// </summary>
        const string Chave = "43261212345678000195580010000000011000000011";

        readonly Ambiente ambiente;
        /// <summary>
        /// xUnit creates a new test class instance for each test, so every test gets a fresh
        /// MDFe_Util initialised by the constructor.
        /// </summary>
        readonly MDFe_Util mdfe = new MDFe_Util();

        public MDFe_UtilTestes(Ambiente ambiente)
        {
            this.ambiente = ambiente;
            // The last argument is false here, while Inicializar_ComLog passes true and then finds
            // MDFE_Util.LOG written.
            mdfe.Inicializar("2", ambiente.Certificado.Subject, "RS", "3.00", "", "43", false);
        }

        // Chama o serviço pelo exemplo, o host: o Mono lê as configurações do .config do programa de entrada,
        // e o do exemplo aponta para o substituto da SEFAZ. Devolve o cStat da resposta.
        string CStat(string servico, string msgDados, out XmlDocument resposta, string tipoAmbiente = "2")
        {
            // A fixed file in the working directory is safe only because xUnit does not run tests
            // of the same class in parallel.
            File.WriteAllText("msgDados.xml", msgDados);
            // The subject is quoted because it contains spaces and commas; the rest are the
            // ambient type, UF, code 43, service name and the request file.
            string argumentos = tipoAmbiente + " \"" + ambiente.Certificado.Subject + "\" RS 43 " + servico + " msgDados.xml";
            // The Mono.Runtime type exists only under Mono, where the .exe has to be launched
            // through the mono program.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // The output is expected to have the status message on its second line and the
            // response XML on its third; the first line is not checked.
            string[] linhas = Ambiente.Executar(".", mono ? "mono" : "Exemplo.exe", mono ? "Exemplo.exe " + argumentos : argumentos).Split('\n');
            Assert.Equal("0 - WS de Retorno de Recepção acessado com sucesso.", linhas[1]);
            resposta = new XmlDocument();
            resposta.LoadXml(linhas[2]);
            // Returns the first cStat in document order, the outer one; nested statuses need a
            // higher index, as in the lifecycle test.
            return resposta.GetElementsByTagName("cStat")[0].InnerText;
        }

        string Assinado(string arquivo, string elemento)
        {
            string assinado = "", msgResultado = "";
            Assert.Equal(0, mdfe.Assinar(File.ReadAllText(arquivo), elemento, ambiente.Certificado.Subject, ref assinado, ref msgResultado));
            Assert.Equal("OK", msgResultado);
            return assinado;
        }

        [Fact]
        public void Inicializar_ComLog_CarregaCertificadoEGravaVersao()
        {
            // Deleting the log first makes sure the text found below was written by this
            // Inicializar call and not by an earlier run.
            File.Delete("MDFE_Util.LOG");
            MDFe_Util m = new MDFe_Util();
            m.Inicializar("2", ambiente.Certificado.Subject, "RS", "3.00", "", "43", true);
            Assert.Equal("OK", m.retorno);
            Assert.Contains("VERSÃO DLL:0.0.0.2", File.ReadAllText("MDFE_Util.LOG", Encoding.Default));
            Assert.Contains("VERSÃO DLL:0.0.0.2", m.log);
        }

        [Fact]
        public void SetarCertificado_PorSerial_PegaNomeDevolveSubject()
        {
            MDFe_Util m = new MDFe_Util();
            string nome = "", msgResultado = "";
            // Returns 1 while no certificate has been set on the instance.
            Assert.Equal(1, m.PegaNomeCertificado(ref nome, ref msgResultado));      // nenhum certificado carregado

            m.SetarCertificado(ambiente.Certificado.SerialNumber);
            Assert.Equal("OK", m.retorno);
            Assert.Equal(0, m.PegaNomeCertificado(ref nome, ref msgResultado));
            Assert.Equal(ambiente.Certificado.Subject, nome);
        }

        [Fact]
        public void PegaDataCertificado_PreencheValidade()
        {
            MDFe_Util m = new MDFe_Util();
            m.PegaDataCertificado(ambiente.Certificado.Subject);
            Assert.Equal(ambiente.Certificado.NotBefore, m.certificado_validade_inicial);
            Assert.Equal(ambiente.Certificado.NotAfter, m.certificado_validade_final);
        }

        [Fact]
        public void Certificado_Inexistente_DeixaMensagemEmRetorno()
        {
            MDFe_Util m = new MDFe_Util();
            // A certificate that is not found does not throw; the name or serial searched for ends
            // up in retorno.
            m.SetarCertificadoNome("CN=INEXISTENTE");
            Assert.Contains("CN=INEXISTENTE", m.retorno);
            m.SetarCertificado("0BADC0DE");
            Assert.Contains("0BADC0DE", m.retorno);
        }

        [Fact]
        public void Assinar_MDFe_AssinaturaConfereEReferenciaId()
        {
            XmlDocument doc = new XmlDocument();
            // PreserveWhitespace keeps the text exactly as signed; normalising whitespace would
            // change the digested bytes and CheckSignature would fail.
            doc.PreserveWhitespace = true;
            doc.LoadXml(Assinado("xml/mdfe.xml", "infMDFe"));

            // The signature is expected as the root's last child, after the signed infMDFe.
            XmlElement assinatura = (XmlElement)doc.DocumentElement.LastChild;
            Assert.Equal("Signature", assinatura.LocalName);
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(assinatura);
            // CheckSignature with no argument verifies with the key carried in the signature's
            // KeyInfo, so the signer must have embedded it.
            Assert.True(signedXml.CheckSignature());
            Assert.Equal(SignedXml.XmlDsigRSASHA1Url, signedXml.SignatureMethod);
            Reference referencia = (Reference)signedXml.SignedInfo.References[0];
            Assert.Equal("#MDFe" + Chave, referencia.Uri);
            Assert.Equal(SignedXml.XmlDsigSHA1Url, referencia.DigestMethod);
        }

        [Fact]
        public void Assinar_CertificadoInexistenteElementoAusenteOuXmlMalFormado_Retorna1()
        {
            string assinado = "", msgResultado = "";
            // Four failures in a row: unknown certificate, null XML, an element absent from the
            // document, truncated XML; each must return 1.
            Assert.Equal(1, mdfe.Assinar(File.ReadAllText("xml/mdfe.xml"), "infMDFe", "CN=INEXISTENTE", ref assinado, ref msgResultado));
            Assert.Equal("Certificado digital não encontrado: CN=INEXISTENTE", msgResultado);
            Assert.Equal(1, mdfe.Assinar(null, "infMDFe", ambiente.Certificado.Subject, ref assinado, ref msgResultado));
            Assert.Equal(1, mdfe.Assinar(File.ReadAllText("xml/mdfe.xml"), "infEvento", ambiente.Certificado.Subject, ref assinado, ref msgResultado));
            Assert.StartsWith("Falhou - ", msgResultado);
            Assert.Contains("infEvento", msgResultado);
            Assert.Equal(1, mdfe.Assinar("<MDFe><infMDFe>", "infMDFe", ambiente.Certificado.Subject, ref assinado, ref msgResultado));
            Assert.StartsWith("Falhou - ", msgResultado);
            // After all four failures, none of them has written anything into assinado.
            Assert.Equal("", assinado);
        }

        [Fact]
        public void StatusServico_Responde107()
        {
            XmlDocument resposta;
            Assert.Equal("107", CStat("StatusServico", File.ReadAllText("xml/status.xml"), out resposta));
            Assert.Equal("43", resposta.GetElementsByTagName("cUF")[0].InnerText);
        }

        [Fact]
        public void MDFe_AutorizadoConsultadoEEncerrado()
        {
            XmlDocument resposta;
            // Wraps the signed MDFe in an enviMDFe lot with idLote 1 and the MDFe namespace.
            string lote = "<enviMDFe xmlns=\"" + NS + "\" versao=\"3.00\"><idLote>1</idLote>" + Assinado("xml/mdfe.xml", "infMDFe") + "</enviMDFe>";
            Assert.Equal("103", CStat("Recepcao", lote, out resposta));
            string nRec = resposta.GetElementsByTagName("nRec")[0].InnerText;

            Assert.Equal("104", CStat("RetRecepcao", "<consReciMDFe xmlns=\"" + NS + "\" versao=\"3.00\"><tpAmb>2</tpAmb><nRec>" + nRec + "</nRec></consReciMDFe>", out resposta));
            // Index 1 is the nested status inside the receipt response; index 0 is the outer "104"
            // checked above.
            Assert.Equal("100", resposta.GetElementsByTagName("cStat")[1].InnerText);
            string nProt = resposta.GetElementsByTagName("nProt")[0].InnerText;

            string consulta = File.ReadAllText("xml/consSit.xml"), naoEncerrados = File.ReadAllText("xml/naoEnc.xml");
            Assert.Equal("100", CStat("Consulta", consulta, out resposta));
            Assert.Equal("111", CStat("ConsNaoEnc", naoEncerrados, out resposta));
            Assert.Equal(Chave, resposta.GetElementsByTagName("chMDFe")[0].InnerText);

            // The NPROT placeholder in the template receives the protocol just returned. The
            // result is written to a file because Assinado reads from a path.
            File.WriteAllText("encerramento.xml", File.ReadAllText("xml/encerramento.xml").Replace("NPROT", nProt));
            Assert.Equal("135", CStat("RecepcaoEvento", Assinado("encerramento.xml", "infEvento"), out resposta));
            // The same consultations as before the closing now return 132 and 112 instead of 100
            // and 111.
            Assert.Equal("132", CStat("Consulta", consulta, out resposta));
            Assert.Equal("112", CStat("ConsNaoEnc", naoEncerrados, out resposta));
        }

        [Fact]
        public void TipoAmbiente1_VaiAoEnderecoDeProducao()
        {
            XmlDocument resposta;
            // With tipoAmbiente "1" the request goes to the production address; the test expects
            // 252 and tpAmb 1 in the answer.
            Assert.Equal("252", CStat("StatusServico", File.ReadAllText("xml/status.xml"), out resposta, "1"));
            Assert.Equal("1", resposta.GetElementsByTagName("tpAmb")[0].InnerText);
        }

        [Fact]
        public void Servico_UFDesconhecidaCertificadoInexistenteOuXmlMalFormado_Retorna1()
        {
            string msgDados = File.ReadAllText("xml/status.xml"), retWS = "", msgResultado = "";
            // Each case has one bad input and the rest valid, so each error message is reached on
            // its own.
            Assert.Equal(1, mdfe.StatusServico("RS", 2, "CN=INEXISTENTE", ref msgDados, ref retWS, ref msgResultado, "", false));
            Assert.Equal("Certificado digital não encontrado: CN=INEXISTENTE", msgResultado);
            Assert.Equal(1, mdfe.StatusServico("XX", 2, ambiente.Certificado.Subject, ref msgDados, ref retWS, ref msgResultado, "", false));
            Assert.Equal("UF não encontrada :XX", msgResultado);

            // The expected text comes from XmlDocument itself, so the check does not depend on the
            // runtime's wording; ConsNaoEnc must pass the parser message through unchanged.
            string esperado = Assert.Throws<XmlException>(() => new XmlDocument().LoadXml("<consStatServMDFe>")).Message;
            msgDados = "<consStatServMDFe>";
            Assert.Equal(1, mdfe.ConsNaoEnc("RS", 2, ambiente.Certificado.Subject, ref msgDados, ref retWS, ref msgResultado, "", false));
            Assert.Equal(esperado, msgResultado);
        }
    }
}
