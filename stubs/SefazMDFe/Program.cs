// Substituto (stand-in) dos web services de MDF-e da SEFAZ (SVRS), para uso local: nenhuma SEFAZ é alcançável aqui.
// Escuta em 127.0.0.1 no endereço da linha de comando; "/pro/" no caminho é produção, o resto homologação.
// Responde às chamadas SOAP 1.2 dos proxies do MDFe_Util a partir da mensagem recebida, guardando em memória o que recebeu.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace SefazMDFe
{
    public class Program
    {
        const string NS = "http://www.portalfiscal.inf.br/mdfe";

        class MDFe
        {
            public string chave, cnpj, nProt, cStat = "100", dhRecbto = Agora();
            public bool assinaturaValida;
        }

        static Dictionary<string, List<MDFe>> lotes = new Dictionary<string, List<MDFe>>();
        static Dictionary<string, MDFe> autorizados = new Dictionary<string, MDFe>();
        static long sequencia = 100000000;

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("SEFAZ MDF-e (substituto) em " + args[0]);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string resposta;
                try
                {
                    resposta = Atender(ctx.Request);
                    ctx.Response.StatusCode = 200;
                }
                catch (Exception e)
                {
                    resposta = "<soap:Fault><soap:Code><soap:Value>soap:Receiver</soap:Value></soap:Code><soap:Reason><soap:Text xml:lang=\"pt-BR\">" + System.Security.SecurityElement.Escape(e.Message) + "</soap:Text></soap:Reason></soap:Fault>";
                    ctx.Response.StatusCode = 500;
                }
                byte[] corpo = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" + resposta + "</soap:Body></soap:Envelope>");
                ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
                ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
                ctx.Response.Close();
            }
        }

        static string Atender(HttpListenerRequest req)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.PreserveWhitespace = true;
            envelope.Load(req.InputStream);
            XmlElement dados = (XmlElement)envelope.GetElementsByTagName("mdfeDadosMsg")[0];
            XmlDocument mensagem = new XmlDocument();       // fora do envelope, para que a assinatura não herde os namespaces do SOAP
            mensagem.PreserveWhitespace = true;
            mensagem.LoadXml(dados.InnerXml);
            XmlElement msg = mensagem.DocumentElement;
            string tpAmb = req.Url.AbsolutePath.Contains("/pro/") ? "1" : "2";
            XmlNodeList cUF = envelope.GetElementsByTagName("cUF");
            string metodo;
            string corpo = Responder(msg, tpAmb, cUF.Count > 0 ? cUF[0].InnerText : "", out metodo);
            string raiz = "ret" + char.ToUpper(msg.LocalName[0]) + msg.LocalName.Substring(1);
            return "<" + metodo + "Result xmlns=\"" + dados.NamespaceURI + "\"><" + raiz + " versao=\"" + msg.GetAttribute("versao") + "\" xmlns=\"" + NS + "\">" + corpo + "</" + raiz + "></" + metodo + "Result>";
        }

        static string Valor(XmlElement e, string nome)
        {
            XmlNodeList l = e.GetElementsByTagName(nome, NS);
            return l.Count > 0 ? l[0].InnerText : "";
        }

        static string Cabecalho(string tpAmb, string cStat, string xMotivo)
        {
            return "<tpAmb>" + tpAmb + "</tpAmb><verAplic>SefazMDFe</verAplic><cStat>" + cStat + "</cStat><xMotivo>" + xMotivo + "</xMotivo>";
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        // Próximo número de recibo ou de protocolo, com 15 dígitos
        static string NovoNumero()
        {
            return (++sequencia).ToString("D15");
        }

        /// <summary>
        /// CheckSignature without arguments verifies against the key carried in the signature
        /// itself, so any self-made certificate passes here, whereas SEFAZ also checks the
        /// certificate's chain.
        /// </summary>
        static bool AssinaturaValida(XmlElement pai)
        {
            XmlNodeList assinaturas = pai.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count != 1)
            {
                return false;
            }
            SignedXml signedXml = new SignedXml(pai);
            signedXml.LoadXml((XmlElement)assinaturas[0]);
            return signedXml.CheckSignature();
        }

        static string Protocolo(MDFe m, string tpAmb)
        {
            return "<protMDFe versao=\"3.00\"><infProt><tpAmb>" + tpAmb + "</tpAmb><verAplic>SefazMDFe</verAplic><chMDFe>" + m.chave + "</chMDFe><dhRecbto>" + m.dhRecbto + "</dhRecbto>"
                + (m.assinaturaValida ? "<nProt>" + m.nProt + "</nProt><cStat>100</cStat><xMotivo>Autorizado o uso do MDF-e</xMotivo>" : "<cStat>297</cStat><xMotivo>Rejeicao: Assinatura difere do calculado</xMotivo>")
                + "</infProt></protMDFe>";
        }

        static string Responder(XmlElement msg, string tpAmb, string cUF, out string metodo)
        {
            string[] servicos = { "consStatServMDFe", "mdfeStatusServicoMDF", "enviMDFe", "mdfeRecepcaoLote", "consReciMDFe", "mdfeRetRecepcao",
                                  "consSitMDFe", "mdfeConsultaMDF", "eventoMDFe", "mdfeRecepcaoEvento", "consMDFeNaoEnc", "mdfeConsNaoEnc" };
            int i = Array.IndexOf(servicos, msg.LocalName);
            if (i < 0 || i % 2 == 1)
            {
                throw new Exception("Mensagem desconhecida: " + msg.LocalName);
            }
            metodo = servicos[i + 1];

            if (Valor(msg, "tpAmb") != tpAmb)
            {
                return Cabecalho(tpAmb, "252", "Rejeicao: Ambiente informado diverge do Ambiente de recebimento");
            }

            switch (msg.LocalName)
            {
                case "consStatServMDFe":
                    return Cabecalho(tpAmb, "107", "Servico em Operacao") + "<cUF>" + cUF + "</cUF><dhRecbto>" + Agora() + "</dhRecbto>";

                case "enviMDFe":
                    List<MDFe> lote = new List<MDFe>();
                    foreach (XmlElement e in msg.GetElementsByTagName("MDFe", NS))
                    {
                        XmlElement inf = (XmlElement)e.GetElementsByTagName("infMDFe", NS)[0];
                        // Every MDF-e whose signature checks is authorized at once, with no schema
                        // or business-rule validation, which SEFAZ does perform before
                        // authorizing.
                        MDFe m = new MDFe { chave = inf.GetAttribute("Id").Substring(4), cnpj = Valor((XmlElement)inf.GetElementsByTagName("emit", NS)[0], "CNPJ"), assinaturaValida = AssinaturaValida(e) };
                        if (m.assinaturaValida)
                        {
                            m.nProt = NovoNumero();
                            autorizados[m.chave] = m;
                        }
                        lote.Add(m);
                    }
                    string nRec = NovoNumero();
                    lotes[nRec] = lote;
                    // The lot is already fully processed when the receipt is returned, so a later
                    // consReciMDFe here never reports that the lot is still in processing, as
                    // SEFAZ can.
                    return Cabecalho(tpAmb, "103", "Arquivo recebido com sucesso") + "<cUF>" + cUF + "</cUF><infRec><nRec>" + nRec + "</nRec><dhRecbto>" + Agora() + "</dhRecbto><tMed>1</tMed></infRec>";

                case "consReciMDFe":
                    string recibo = Valor(msg, "nRec");
                    if (!lotes.ContainsKey(recibo))
                    {
                        return Cabecalho(tpAmb, "106", "Rejeicao: Lote nao localizado") + "<nRec>" + recibo + "</nRec>";
                    }
                    StringBuilder prot = new StringBuilder();
                    foreach (MDFe m in lotes[recibo])
                    {
                        prot.Append(Protocolo(m, tpAmb));
                    }
                    return "<tpAmb>" + tpAmb + "</tpAmb><verAplic>SefazMDFe</verAplic><nRec>" + recibo + "</nRec><cStat>104</cStat><xMotivo>Lote processado</xMotivo><cUF>" + cUF + "</cUF>" + prot;

                case "consSitMDFe":
                    MDFe sit;
                    if (!autorizados.TryGetValue(Valor(msg, "chMDFe"), out sit))
                    {
                        return Cabecalho(tpAmb, "217", "Rejeicao: MDF-e nao consta na base de dados da SEFAZ");
                    }
                    string motivo = sit.cStat == "100" ? "Autorizado o uso do MDF-e" : sit.cStat == "101" ? "Cancelamento de MDF-e homologado" : "Encerramento de MDF-e homologado";
                    return Cabecalho(tpAmb, sit.cStat, motivo) + "<cUF>" + cUF + "</cUF>" + Protocolo(sit, tpAmb);

                case "eventoMDFe":
                    string chave = Valor(msg, "chMDFe"), tpEvento = Valor(msg, "tpEvento"), cStat = "135", xMotivo = "Evento registrado e vinculado a MDF-e", nProt = "";
                    MDFe alvo;
                    if (!AssinaturaValida(msg))
                    {
                        cStat = "297"; xMotivo = "Rejeicao: Assinatura difere do calculado";
                    }
                    else if (!autorizados.TryGetValue(chave, out alvo))
                    {
                        cStat = "217"; xMotivo = "Rejeicao: MDF-e nao consta na base de dados da SEFAZ";
                    }
                    else if (alvo.cStat != "100")
                    {
                        cStat = "609"; xMotivo = "Rejeicao: MDF-e ja cancelado ou encerrado";
                    }
                    else if (tpEvento != "110111" && tpEvento != "110112")
                    {
                        cStat = "490"; xMotivo = "Rejeicao: Tipo de evento nao suportado";
                    }
                    else
                    {
                        alvo.cStat = tpEvento == "110111" ? "101" : "132";
                        nProt = "<nProt>" + NovoNumero() + "</nProt>";
                    }
                    return "<infEvento>" + Cabecalho(tpAmb, cStat, xMotivo) + "<chMDFe>" + chave + "</chMDFe><tpEvento>" + tpEvento + "</tpEvento><dhRegEvento>" + Agora() + "</dhRegEvento>" + nProt + "</infEvento>";

                default: // consMDFeNaoEnc
                    StringBuilder abertos = new StringBuilder();
                    string cnpj = Valor(msg, "CNPJ");
                    foreach (MDFe m in autorizados.Values)
                    {
                        if (m.cnpj == cnpj && m.cStat == "100")
                        {
                            abertos.Append("<infMDFe><chMDFe>" + m.chave + "</chMDFe><nProt>" + m.nProt + "</nProt></infMDFe>");
                        }
                    }
                    if (abertos.Length == 0)
                    {
                        return Cabecalho(tpAmb, "112", "Consulta de MDF-e nao encerrados nao localizou MDF-e") + "<cUF>" + cUF + "</cUF>";
                    }
                    return Cabecalho(tpAmb, "111", "Consulta de MDF-e nao encerrados localizou MDF-e") + "<cUF>" + cUF + "</cUF>" + abertos;
            }
        }
    }
}
