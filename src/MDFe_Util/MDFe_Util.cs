/*
 * Wraps one client certificate and a set of web service clients in a COM-visible object whose
 * public methods return 0 on success and 1 on failure, with explanatory text in msgResultado.
 * Callers run Inicializar first: it stores the environment, the UF code and the layout version,
 * and loads a certificate by name into the shared certificado field. Certificate errors surface
 * only through the retorno field. Assinar and each service method reload that certificate by name,
 * and stop with retorno's text if the reload failed. Service methods then parse msgDados, force
 * TLS 1.2, choose the pro.rs or hom.rs client by tipoAmbiente, fill its header from codigo_uf and
 * versao_dados, and hand back the response XML in retWS. When log_ativo is on, addLog writes each
 * step to a file and to the log field.
 */
using System;
using System.Text;
using System.Xml;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace MDFe_Util
{
    /// <summary>
    /// Exposes the class to COM under the ProgId shown, with an AutoDual class interface, so COM
    /// callers reach its public methods and public fields by name. Changing public signatures or
    /// fields changes what those callers see.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ProgId("MDFEFUtil.NFE")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class MDFe_Util
    {
        // Atributos
        public string versao_dados;                  // Versão do leiaute para MDF-e
        public string versao_dados_manif;            // Versão do leiaute para MDF-e Manifestação
        public string versao_manif;                  // Versão do leiaute de Manifestação
        public string versao_donwl;                  // Versão do leiaute para Download de NF-e
        public string cnpj;                          // CNPJ da entidade obrigada
        public string ambiente;                      // Ambiente destino (1- Produção) (2-Homologação)
        public string certificado_serial;            // Serial do certificado
        public string certificado_nome;              // Nome do certificado
        public string uf;                            // Sigla da UF
        /// <summary>
        /// Holds "OK" after a certificate lookup succeeds and the exception message after it fails.
        /// Assinar and every service method read it right after SelCert, so any method that reloads
        /// certificado must keep this contract.
        /// </summary>
        public string retorno;                       // Texto de retorno das funções 
        /// <summary>
        /// Grows only while log_ativo is true and is cleared by Inicializar. Each addLog call
        /// prepends a newline, so even the first entry after Inicializar starts with one.
        /// </summary>
        public string log;                           //String com Log do componente
        public string codigo_uf;                     //Código numérico da UF
        public bool log_ativo = false;               //Flag que indica se o log está ligado ou desligado


        // Propriedades
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado;
        /// <summary>
        /// Filled only by SelecionarCertificado and PegaDataCertificado. SelCert and the Setar
        /// methods replace certificado without touching these dates, so after a later reload they
        /// can describe a different certificate than the one in use.
        /// </summary>
        public DateTime certificado_validade_inicial;
        public DateTime certificado_validade_final;

        /// <summary>
        /// Writes one step to MDFE_Util.LOG in append mode with the system default encoding and
        /// mirrors it into the log field. The optional URL goes on its own line before the step
        /// text. Nothing happens while log_ativo is false.
        /// </summary>
        private void addLog(string slog, string URL = "")
        {
            if (log_ativo)
            {
                // The relative file name resolves against the process's current working directory.
                // The writer is opened and closed on every call, so each entry reaches disk as it
                // is logged. If the file cannot be opened, the exception leaves addLog; inside the
                // service methods the catch turns it into return code 1.
                StreamWriter writer = new StreamWriter("MDFE_Util.LOG", true, Encoding.Default);
                if (URL != "")
                {
                    writer.WriteLine("URL: "+URL);
                }
                writer.WriteLine(slog);
                writer.Close();

                // Only the in-memory copy is trimmed, and the file has already received the full
                // text. A 60,000-character response is written whole to MDFE_Util.LOG, but the log
                // field gains just a newline for it. Text of 50,000 characters or fewer is kept in
                // both places.
                if (slog.Length > 50000)
                {
                    slog = "";
                }
                // Plain concatenation, so the field keeps growing for the object's lifetime unless
                // Inicializar runs again.
                this.log = this.log + "\n" + slog;

            }
        }

        /// <summary>
        /// Must run before any service method, because the header values codigo_uf and versao_dados
        /// are set only here; on a fresh object they are still null. A bad certificate name does
        /// not throw: its outcome is left in retorno. Errors from addLog or from reading the file
        /// version do propagate.
        /// </summary>
        public void Inicializar(string _ambiente 
                                , string _cert_nome 
                                , string _uf 
                                , string _versao_dados
                                , string _versao_dados_manif
                                , string _codigo_uf
                                , bool logAtivo)
        {
            // ambiente and uf are only stored. The service methods take the UF and environment as
            // arguments and do not read these fields.
            this.ambiente = _ambiente;
            this.uf = _uf;
            this.versao_dados = _versao_dados;
            this.versao_dados_manif = "1.01";           //Essa é a versão do QR Code da Manifestação, comum para todos os Estados
            this.versao_manif = "1.00";
            this.versao_donwl = "1.00";
            this.codigo_uf = _codigo_uf;
            this.log_ativo = logAtivo;

            // Cleared before the version line is logged, so each Inicializar starts a fresh
            // in-memory log while the file keeps earlier runs.
            this.log = "";

            // FileVersion of the running assembly's file on disk, which can differ from the fixed
            // string Versao returns.
            string _versaodll = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            addLog("VERSÃO DLL:" + _versaodll); 
                                                               
            // The certificate is loaded last, so retorno reflects only this lookup. Callers should
            // check retorno for "OK" after Inicializar returns.
            this.SelCert(_cert_nome);                          
        }

        /// <summary>
        /// Looks a certificate up with an empty name and copies its subject, serial and validity
        /// dates into the public fields. If any step throws, retorno holds the message, and fields
        /// not yet assigned keep their previous values.
        /// </summary>
        public void SelecionarCertificado()
        {
            try
            {
                // Set first, so retorno is "OK" when the try block runs to its end; the catch
                // overwrites it on failure.
                retorno = "OK";

                TCertificado certificados = new TCertificado();
                certificado = certificados.BuscaNome("");
                this.certificado_nome = certificado.Subject;
                this.certificado_serial = certificado.SerialNumber;
                this.certificado_validade_inicial = certificado.NotBefore;
                this.certificado_validade_final = certificado.NotAfter;
            }
            catch (Exception e)
            {
                this.retorno = e.Message;
            }
        }

        /// <summary>
        /// Replaces certificado with the certificate found by serial number and reports the outcome
        /// through retorno. Unlike SelecionarCertificado, it leaves the name, serial and date
        /// fields untouched.
        /// </summary>
        public void SetarCertificado(string serial)
        {
            try
            {
                retorno = "OK";

                TCertificado certificados = new TCertificado();
                certificado = certificados.BuscaNroSerie(serial);
                serial = certificado.SerialNumber;
            }
            catch (Exception e)
            {
                this.retorno = e.Message;
            }
        }

        /// <summary>
        /// Name-based lookup behind SelCert, and so behind Inicializar, Assinar and every service
        /// call. If BuscaNome throws, the assignment never runs and the previously loaded
        /// certificado stays in use.
        /// </summary>
        public void SetarCertificadoNome(string nome)
        {
            try
            {
                retorno = "OK";

                TCertificado certificados = new TCertificado();
                certificado = certificados.BuscaNome(nome);
                nome = certificado.SerialNumber;
            }
            catch (Exception e)
            {
                this.retorno = e.Message;
            }
        }

        /// <summary>
        /// The single entry point that Inicializar, Assinar and the service methods use to reload
        /// the certificate by name. Its result is read from retorno, not from a return value.
        /// </summary>
        public void SelCert(string _cert)
        {
            SetarCertificadoNome(_cert);
        }

        /// <summary>
        /// Reports the subject of the certificate currently held, without reloading it. Returns 0
        /// with "OK", or 1 with the exception message. The failure case is what happens when no
        /// certificate has been loaded yet and certificado is null.
        /// </summary>
        public int PegaNomeCertificado(ref string Nome, ref string msgResultado)
        {
            try
            {
                Nome = certificado.Subject;
                msgResultado = "OK";
                return 0;
            }
            catch (System.Exception e)
            {
                msgResultado = e.Message;
                return 1;
            }
        }

        /// <summary>
        /// Reloads certificado by NomeCert and refreshes the two validity fields. It never sets
        /// retorno to "OK", so after a success retorno still holds whatever the previous call left
        /// there; only a failure overwrites it.
        /// </summary>
        public void PegaDataCertificado(string NomeCert)
        {
            try
            {
                TCertificado certificados = new TCertificado();
                certificado = certificados.BuscaNome(NomeCert);
                this.certificado_validade_inicial = certificado.NotBefore;
                this.certificado_validade_final = certificado.NotAfter;
            }
            catch (Exception e)
            {
                this.retorno = e.Message;
            }
        }

        /// <summary>
        /// Fixed string, independent of the assembly FileVersion that Inicializar logs.
        /// </summary>
        public string Versao()
        {
            return "0.0.0.2";
        }

        /// <summary>
        /// Signs XMLString through AssinaturaDigital with the certificate reloaded from Nome,
        /// passing RefUri as the reference. Returns 0 with the signed text in XMLAssinado, or 1
        /// with a message. XMLAssinado is written only on success, so on failure the caller's value
        /// stays as it was.
        /// </summary>
        public int Assinar(string XMLString, string RefUri, string Nome, ref string XMLAssinado, ref string msgResultado)
        {
            // The reload runs before any input check, so a bad certificate name is reported even
            // when XMLString is null.
            SelCert(Nome);                   //Forcando recarregar o certificado. algumas vezes entra outro no lugar
            if (retorno != "OK")
            {
                msgResultado = retorno;
                return 1;
            }

            try
            {
                msgResultado = "OK";

                // These are null checks only; an empty string passes straight through to
                // AssinaturaDigital.
                if (XMLString == null)
                {
                    msgResultado = "XML original não informado";
                    return 1;
                }

                if (RefUri == null)
                {
                    msgResultado = "URI não informada";
                    return 1;
                }

                AssinaturaDigital a = new AssinaturaDigital();
                // AssinaturaDigital signals success with 0. Any other value becomes return code 1,
                // with its mensagemResultado prefixed by "Falhou - ".
                if (a.Assinar(XMLString, RefUri, certificado) == 0)
                {
                    msgResultado = "OK";
                    XMLAssinado = a.XMLStringAssinado;
                }
                else
                {
                    msgResultado = "Falhou - " + a.mensagemResultado;
                    return 1;
                }
                return 0;
            }
            catch (System.Exception e)
            {
                // Any exception raised while signing ends here as code 1 with its message, so COM
                // callers never see it thrown.
                msgResultado = e.Message;
                return 1;
            }
        }

        /// <summary>
        /// Posts the XML in msgDados through the RetRecepcao client for the chosen environment and
        /// returns the response text in retWS. Returns 0 with a fixed success message, or 1 when
        /// the certificate fails to load, the UF code is not listed, or any step throws. retWS is
        /// assigned only after the call returns, so every failure path leaves it unchanged.
        /// </summary>
        public int RetRecepcao(string siglaUF, int tipoAmbiente, string nomeCertificado, ref string msgDados, ref string retWS, ref string msgResultado, string cont_scan, bool ScanAtivo)
        {
            try
            {
                // Each step is logged before it runs, so with logging on, the last line in
                // MDFE_Util.LOG shows where a failure happened.
                addLog("- Inicio RetRecepcao");
                addLog("-- UF:" + siglaUF + "  Ambiente: " + tipoAmbiente.ToString() + "  Certificado: " + nomeCertificado);

                addLog("- Forcando certificado :" + nomeCertificado);
                // The certificate is reloaded on every call, but the header below still takes
                // codigo_uf and versao_dados from Inicializar, not from siglaUF.
                SelCert(nomeCertificado);    //Forcando recarregar o certificado. algumas vezes entra outro no lugar
                if (retorno != "OK")
                {
                    msgResultado = retorno;
                    return 1;
                }

                //Prepara Dados
                addLog("- Criando Instância XmlDocument");
                XmlDocument DOC = new XmlDocument();
                addLog("- Retirando espaços vazios");
                // Set before LoadXml, so whitespace-only text between elements is dropped during
                // parsing and the request carries no indentation nodes.
                DOC.PreserveWhitespace = false;
                addLog("- Carregando msgDados");
                // Malformed XML throws XmlException here. The catch returns it as code 1 before
                // any network call is made.
                DOC.LoadXml(msgDados);

                //Corrige o SSL
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;         // TLS 1.2, isso é obrigatório (10/05/2016)

                // Matching is exact and case-sensitive: "SP" takes the shared branch, while "sp"
                // or " SP" falls to default. Every listed code reaches the same pro.rs or hom.rs
                // client, so the UF only decides whether the call happens at all.
                switch (siglaUF)
                {
                    case "BA":
                    case "AC":
                    case "AL":
                    case "AM":
                    case "AP":
                    case "BR":
                    case "CE":
                    case "DF":
                    case "ES":
                    case "GO":
                    case "MA":
                    case "MG":
                    case "MS":
                    case "MT":
                    case "PA":
                    case "PB":
                    case "PE":
                    case "PI":
                    case "PR":
                    case "RJ":
                    case "RN":
                    case "RO":
                    case "RR":
                    case "RS":
                    case "SC":
                    case "SE":
                    case "SP":
                    case "TO":
                        // Only the value 1 selects the pro.rs client. 2, and any other value
                        // including 0, goes to hom.rs.
                        if (tipoAmbiente == 1)
                        {

                            addLog("- Criando WS");
                            pro.rs.RetRecepcao.MDFeRetRecepcao wsrc = new pro.rs.RetRecepcao.MDFeRetRecepcao();

                            // Passing the client's Url makes addLog write the endpoint on its own
                            // line ahead of the step text.
                            addLog("- Limpando Certificados", wsrc.Url);
                            // Cleared before adding, so the request carries exactly one
                            // certificate: the one just reloaded.
                            wsrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            wsrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            // A new header object is built for each call, so nothing from an
                            // earlier request carries over.
                            wsrc.mdfeCabecMsgValue = new pro.rs.RetRecepcao.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            wsrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                        // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);                
                            wsrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;             // coloca atributo cabEcMsg no campo versaoDados

                            // The returned node's OuterXml is the text handed back. If the call
                            // throws, control jumps to the catch and retWS keeps its old value.
                            retWS = wsrc.mdfeRetRecepcao(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        else
                        {
                            addLog("- Criando WS");
                            // Same steps as the pro.rs branch, using the hom.rs types. A change to
                            // one branch needs the same change in the other.
                            hom.rs.RetRecepcao.MDFeRetRecepcao whrc = new hom.rs.RetRecepcao.MDFeRetRecepcao();

                            addLog("- Limpando Certificados", whrc.Url);
                            whrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            whrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            whrc.mdfeCabecMsgValue = new hom.rs.RetRecepcao.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            whrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                        // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            whrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;             // coloca atributo cabEcMsg no campo versaoDados

                            retWS = whrc.mdfeRetRecepcao(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        break;

                    default:
                        // Unknown codes reach this point only after the certificate reload and the
                        // XML parse have run, so those failures are reported in preference to this
                        // message.
                        msgResultado = "UF não encontrada :" + siglaUF;
                        return 1;
                }
                // Reached only after a response arrives. The text says nothing about what retWS
                // contains; the caller has to inspect that itself.
                msgResultado = "0 - WS de Retorno de Recepção acessado com sucesso.";
                return 0;
            }
            catch (System.Exception e)
            {
                msgResultado = e.Message;
                return 1;
            }
        }

        /// <summary>
        /// Same flow as RetRecepcao: reload the certificate, parse msgDados, gate on the UF and
        /// pick the client by environment. The request goes through the ConsNaoEnc client and its
        /// mdfeConsNaoEnc call.
        /// </summary>
        public int ConsNaoEnc(string siglaUF, int tipoAmbiente, string nomeCertificado, ref string msgDados, ref string retWS, ref string msgResultado, string cont_scan, bool ScanAtivo)
        {
            try
            {
                addLog("- Inicio ConsNaoEnc");
                addLog("-- UF:" + siglaUF + "  Ambiente: " + tipoAmbiente.ToString() + "  Certificado: " + nomeCertificado);

                addLog("- Forcando certificado :" + nomeCertificado);
                // A failed reload returns here with retorno's text before msgDados is parsed.
                SelCert(nomeCertificado);    //Forcando recarregar o certificado. algumas vezes entra outro no lugar
                if (retorno != "OK")
                {
                    msgResultado = retorno;
                    return 1;
                }

                //Prepara Dados
                addLog("- Criando Instância XmlDocument");
                XmlDocument DOC = new XmlDocument();
                addLog("- Retirando espaços vazios");
                DOC.PreserveWhitespace = false;
                addLog("- Carregando msgDados");
                // Invalid XML throws here and is returned as code 1 with the parser's message.
                DOC.LoadXml(msgDados);

                //Corrige o SSL
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;         // TLS 1.2, isso é obrigatório (10/05/2016)

                // Same exact, case-sensitive list as in the other service methods; a code added to
                // one list has to be added to every method.
                switch (siglaUF)
                {
                    case "BA":
                    case "AC":
                    case "AL":
                    case "AM":
                    case "AP":
                    case "BR":
                    case "CE":
                    case "DF":
                    case "ES":
                    case "GO":
                    case "MA":
                    case "MG":
                    case "MS":
                    case "MT":
                    case "PA":
                    case "PB":
                    case "PE":
                    case "PI":
                    case "PR":
                    case "RJ":
                    case "RN":
                    case "RO":
                    case "RR":
                    case "RS":
                    case "SC":
                    case "SE":
                    case "SP":
                    case "TO":
                        // 1 selects pro.rs; every other value selects hom.rs.
                        if (tipoAmbiente == 1)
                        {

                            addLog("- Criando WS");
                            pro.rs.ConsNaoEnc.MDFeConsNaoEnc wsrc = new pro.rs.ConsNaoEnc.MDFeConsNaoEnc();

                            addLog("- Limpando Certificados", wsrc.Url);
                            // Leaves only the freshly loaded certificate on the client.
                            wsrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            wsrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            wsrc.mdfeCabecMsgValue = new pro.rs.ConsNaoEnc.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            wsrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                        // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            wsrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;             // coloca atributo cabEcMsg no campo versaoDados

                            // The response is serialized with OuterXml. retWS is untouched if this
                            // call throws.
                            retWS = wsrc.mdfeConsNaoEnc(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        else
                        {
                            addLog("- Criando WS");
                            // Mirror of the pro.rs branch, using the hom.rs ConsNaoEnc types.
                            hom.rs.ConsNaoEnc.MDFeConsNaoEnc whrc = new hom.rs.ConsNaoEnc.MDFeConsNaoEnc();

                            addLog("- Limpando Certificados", whrc.Url);
                            whrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            whrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            whrc.mdfeCabecMsgValue = new hom.rs.ConsNaoEnc.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            whrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                        // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            whrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;             // coloca atributo cabEcMsg no campo versaoDados

                            retWS = whrc.mdfeConsNaoEnc(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        break;

                    default:
                        // Unlisted codes return 1 without any network call.
                        msgResultado = "UF não encontrada :" + siglaUF;
                        return 1;
                }
                // The same fixed success text as the other service methods, so callers must tell
                // these calls apart on their own side.
                msgResultado = "0 - WS de Retorno de Recepção acessado com sucesso.";
                return 0;
            }
            catch (System.Exception e)
            {
                msgResultado = e.Message;
                return 1;
            }
        }

        /// <summary>
        /// Same flow as RetRecepcao, sending the parsed msgDados through the Consulta client's
        /// mdfeConsultaMDF call and returning the response XML in retWS.
        /// </summary>
        public int Consulta(string siglaUF, int tipoAmbiente, string nomeCertificado, ref string msgDados, ref string retWS, ref string msgResultado, string cont_scan, bool ScanAtivo)
        {
            try
            {
                addLog("- Inicio Consulta");
                addLog("-- UF:" + siglaUF + "  Ambiente: " + tipoAmbiente.ToString() + "  Certificado: " + nomeCertificado);

                addLog("- Forcando certificado :" + nomeCertificado);
                // On a failed reload this returns retorno's message, and msgDados is never parsed.
                SelCert(nomeCertificado);    //Forcando recarregar o certificado. algumas vezes entra outro no lugar
                if (retorno != "OK")
                {
                    msgResultado = retorno;
                    return 1;
                }

                //Prepara Dados
                addLog("- Criando Instância XmlDocument");
                XmlDocument DOC = new XmlDocument();
                addLog("- Retirando espaços vazios");
                DOC.PreserveWhitespace = false;
                addLog("- Carregando msgDados");
                // XML is parsed before the UF check, so malformed input is reported even for an
                // unknown UF.
                DOC.LoadXml(msgDados);

                //Corrige o SSL
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;         // TLS 1.2, isso é obrigatório (10/05/2016)

                // Exact, case-sensitive match against the shared list; anything else reaches
                // default.
                switch (siglaUF)
                {
                    case "BA":
                    case "AC":
                    case "AL":
                    case "AM":
                    case "AP":
                    case "BR":
                    case "CE":
                    case "DF":
                    case "ES":
                    case "GO":
                    case "MA":
                    case "MG":
                    case "MS":
                    case "MT":
                    case "PA":
                    case "PB":
                    case "PE":
                    case "PI":
                    case "PR":
                    case "RJ":
                    case "RN":
                    case "RO":
                    case "RR":
                    case "RS":
                    case "SC":
                    case "SE":
                    case "SP":
                    case "TO":
                        // Only 1 picks the pro.rs client; any other value uses hom.rs.
                        if (tipoAmbiente == 1)
                        {

                            addLog("- Criando WS");
                            pro.rs.Consulta.MDFeConsulta wsrc = new pro.rs.Consulta.MDFeConsulta();

                            addLog("- Limpando Certificados", wsrc.Url);
                            // Clearing first leaves exactly one client certificate, the one
                            // reloaded above.
                            wsrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            wsrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            wsrc.mdfeCabecMsgValue = new pro.rs.Consulta.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            wsrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                        // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            wsrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;             // coloca atributo cabEcMsg no campo versaoDados

                            // An exception here skips the success message and the assignment to
                            // retWS.
                            retWS = wsrc.mdfeConsultaMDF(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        else
                        {
                            addLog("- Criando WS");
                            // Hom.rs mirror of the branch above; the header is filled the same
                            // way.
                            hom.rs.Consulta.MDFeConsulta whrc = new hom.rs.Consulta.MDFeConsulta();

                            addLog("- Limpando Certificados", whrc.Url);
                            whrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            whrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            whrc.mdfeCabecMsgValue = new hom.rs.Consulta.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            whrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                        // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            whrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;             // coloca atributo cabEcMsg no campo versaoDados

                            retWS = whrc.mdfeConsultaMDF(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        break;

                    default:
                        // Returns 1 with the unmatched code appended, so an empty or mistyped UF
                        // shows up in the message as it was passed.
                        msgResultado = "UF não encontrada :" + siglaUF;
                        return 1;
                }
                // Fixed success text shared by all service methods.
                msgResultado = "0 - WS de Retorno de Recepção acessado com sucesso.";
                return 0;
            }
            catch (System.Exception e)
            {
                msgResultado = e.Message;
                return 1;
            }
        }

        /// <summary>
        /// Same flow as RetRecepcao, sending the parsed msgDados through the Recepcao client's
        /// mdfeRecepcaoLote call. It is the only service method that assigns the TLS setting a
        /// second time, right before the request.
        /// </summary>
        public int Recepcao(string siglaUF, int tipoAmbiente, string nomeCertificado, ref string msgDados, ref string retWS, ref string msgResultado, string cont_scan, bool ScanAtivo)
        {
            try
            {
                addLog("- Inicio Recepcao");
                addLog("-- UF:" + siglaUF + "  Ambiente: " + tipoAmbiente.ToString() + "  Certificado: " + nomeCertificado);

                addLog("- Forcando certificado :" + nomeCertificado);
                // A failed reload returns with retorno's text before any XML or network work.
                SelCert(nomeCertificado);    //Forcando recarregar o certificado. algumas vezes entra outro no lugar
                if (retorno != "OK")
                {
                    msgResultado = retorno;
                    return 1;
                }

                //Prepara Dados
                addLog("- Criando Instância XmlDocument");
                XmlDocument DOC = new XmlDocument();
                addLog("- Retirando espaços vazios");
                DOC.PreserveWhitespace = false;
                addLog("- Carregando msgDados");
                // Whitespace-only nodes are already dropped here, because PreserveWhitespace was
                // set before the load.
                DOC.LoadXml(msgDados);

                //Corrige o SSL
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;         // TLS 1.2, isso é obrigatório (10/05/2016)

                // Same case-sensitive list as the other methods; unknown codes return 1.
                switch (siglaUF)
                {
                    case "BA":
                    case "AC":
                    case "AL":
                    case "AM":
                    case "AP":
                    case "BR":
                    case "CE":
                    case "DF":
                    case "ES":
                    case "GO":
                    case "MA":
                    case "MG":
                    case "MS":
                    case "MT":
                    case "PA":
                    case "PB":
                    case "PE":
                    case "PI":
                    case "PR":
                    case "RJ":
                    case "RN":
                    case "RO":
                    case "RR":
                    case "RS":
                    case "SC":
                    case "SE":
                    case "SP":
                    case "TO":
                        // 1 picks pro.rs; any other value picks hom.rs.
                        if (tipoAmbiente == 1)
                        {

                            addLog("- Criando WS");
                            pro.rs.Recepcao.MDFeRecepcao wsrc = new pro.rs.Recepcao.MDFeRecepcao();

                            // The endpoint URL is logged on its own line ahead of this step.
                            addLog("- Limpando Certificados", wsrc.Url);
                            wsrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            wsrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = "+this.versao_dados+"   Codigo_UF = "+this.codigo_uf+")");
                            wsrc.mdfeCabecMsgValue = new pro.rs.Recepcao.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            wsrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                     // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            wsrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;          // coloca atributo cabEcMsg no campo versaoDados

                            // SecurityProtocol is a process-wide setting that also affects other
                            // HTTPS clients in the same process. Assigning it again just before
                            // the batch call makes it TLS 1.2 at send time, even if something
                            // changed it after the first assignment.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;                                     // Forço o uso do TLS1.2
                            // The response node is turned into text with OuterXml. On an exception
                            // retWS keeps its prior value.
                            retWS = wsrc.mdfeRecepcaoLote(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        else
                        {
                            addLog("- Criando WS");
                            // Hom.rs mirror of the production branch, including the second TLS
                            // assignment.
                            hom.rs.Recepcao.MDFeRecepcao whrc = new hom.rs.Recepcao.MDFeRecepcao();

                            addLog("- Limpando Certificados", whrc.Url);
                            whrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            whrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            whrc.mdfeCabecMsgValue = new hom.rs.Recepcao.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            whrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                     // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            whrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;          // coloca atributo cabEcMsg no campo versaoDados

                            // Same process-wide reassignment as in the production branch, done
                            // just before sending.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;                                     // Forço o uso do TLS1.2
                            retWS = whrc.mdfeRecepcaoLote(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        break;

                    default:
                        msgResultado = "UF não encontrada :" + siglaUF;
                        // Reached only for codes missing from the list, after the certificate
                        // reload and the parse have succeeded.
                        return 1;
                }
                msgResultado = "0 - WS de Retorno de Recepção acessado com sucesso.";
                return 0;
            }
            catch (System.Exception e)
            {
                msgResultado = e.Message;
                return 1;
            }
        }

        /// <summary>
        /// Same flow as RetRecepcao, sending the parsed msgDados through the RecepcaoEvento
        /// client's mdfeRecepcaoEvento call and returning its response XML in retWS.
        /// </summary>
        public int RecepcaoEvento(string siglaUF, int tipoAmbiente, string nomeCertificado, ref string msgDados, ref string retWS, ref string msgResultado, string cont_scan, bool ScanAtivo)
        {
            try
            {
                addLog("- Inicio RecepcaoEvento");
                addLog("-- UF:" + siglaUF + "  Ambiente: " + tipoAmbiente.ToString() + "  Certificado: " + nomeCertificado);

                addLog("- Forcando certificado :" + nomeCertificado);
                // The reload uses nomeCertificado, not the name given to Inicializar, so each call
                // can sign the connection with a different certificate.
                SelCert(nomeCertificado);    //Forcando recarregar o certificado. algumas vezes entra outro no lugar
                if (retorno != "OK")
                {
                    msgResultado = retorno;
                    return 1;
                }

                //Prepara Dados
                addLog("- Criando Instância XmlDocument");
                XmlDocument DOC = new XmlDocument();
                addLog("- Retirando espaços vazios");
                DOC.PreserveWhitespace = false;
                addLog("- Carregando msgDados");
                // Parse errors end the call here with code 1 and the parser's message.
                DOC.LoadXml(msgDados);

                //Corrige o SSL
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;         // TLS 1.2, isso é obrigatório (10/05/2016)

                // Exact, case-sensitive match; every listed code goes to the same pair of clients.
                switch (siglaUF)
                {
                    case "BA":
                    case "AC":
                    case "AL":
                    case "AM":
                    case "AP":
                    case "BR":
                    case "CE":
                    case "DF":
                    case "ES":
                    case "GO":
                    case "MA":
                    case "MG":
                    case "MS":
                    case "MT":
                    case "PA":
                    case "PB":
                    case "PE":
                    case "PI":
                    case "PR":
                    case "RJ":
                    case "RN":
                    case "RO":
                    case "RR":
                    case "RS":
                    case "SC":
                    case "SE":
                    case "SP":
                    case "TO":
                        // 1 selects pro.rs; every other value selects hom.rs.
                        if (tipoAmbiente == 1)
                        {

                            addLog("- Criando WS");
                            pro.rs.RecepcaoEvento.MDFeRecepcaoEvento wsrc = new pro.rs.RecepcaoEvento.MDFeRecepcaoEvento();

                            addLog("- Limpando Certificados", wsrc.Url);
                            // The collection ends up holding only the certificate reloaded for
                            // this call.
                            wsrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            wsrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            // A fresh header per call, filled from codigo_uf and versao_dados as
                            // set by Inicializar.
                            wsrc.mdfeCabecMsgValue = new pro.rs.RecepcaoEvento.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            wsrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                     // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            wsrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;          // coloca atributo cabEcMsg no campo versaoDados

                            // retWS is written only once this call returns without throwing.
                            retWS = wsrc.mdfeRecepcaoEvento(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        else
                        {
                            addLog("- Criando WS");
                            // Hom.rs counterpart of the branch above.
                            hom.rs.RecepcaoEvento.MDFeRecepcaoEvento whrc = new hom.rs.RecepcaoEvento.MDFeRecepcaoEvento();

                            addLog("- Limpando Certificados", whrc.Url);
                            whrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            whrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            whrc.mdfeCabecMsgValue = new hom.rs.RecepcaoEvento.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            whrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                     // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            whrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;          // coloca atributo cabEcMsg no campo versaoDados

                            retWS = whrc.mdfeRecepcaoEvento(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        break;

                    default:
                        msgResultado = "UF não encontrada :" + siglaUF;
                        // Unlisted UF codes return 1 and make no network call.
                        return 1;
                }
                msgResultado = "0 - WS de Retorno de Recepção acessado com sucesso.";
                return 0;
            }
            catch (System.Exception e)
            {
                msgResultado = e.Message;
                return 1;
            }
        }
        /// <summary>
        /// Same flow as RetRecepcao, sending the parsed msgDados through the StatusServico client's
        /// mdfeStatusServicoMDF call and returning the response XML in retWS.
        /// </summary>
        public int StatusServico(string siglaUF, int tipoAmbiente, string nomeCertificado, ref string msgDados, ref string retWS, ref string msgResultado, string cont_scan, bool ScanAtivo)
        {
            try
            {
                addLog("- Inicio StatusServico");
                addLog("-- UF:" + siglaUF + "  Ambiente: " + tipoAmbiente.ToString() + "  Certificado: " + nomeCertificado);

                addLog("- Forcando certificado :" + nomeCertificado);
                // A failed reload stops the call here with retorno's text.
                SelCert(nomeCertificado);    //Forcando recarregar o certificado. algumas vezes entra outro no lugar
                if (retorno != "OK")
                {
                    msgResultado = retorno;
                    return 1;
                }

                //Prepara Dados
                addLog("- Criando Instância XmlDocument");
                XmlDocument DOC = new XmlDocument();
                addLog("- Retirando espaços vazios");
                DOC.PreserveWhitespace = false;
                addLog("- Carregando msgDados");
                // msgDados must hold well-formed XML; anything else throws and becomes code 1.
                DOC.LoadXml(msgDados);

                //Corrige o SSL
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;         // TLS 1.2, isso é obrigatório (10/05/2016)

                // Same case-sensitive list as in the other methods; unmatched codes fall to
                // default.
                switch (siglaUF)
                {
                    case "BA":
                    case "AC":
                    case "AL":
                    case "AM":
                    case "AP":
                    case "BR":
                    case "CE":
                    case "DF":
                    case "ES":
                    case "GO":
                    case "MA":
                    case "MG":
                    case "MS":
                    case "MT":
                    case "PA":
                    case "PB":
                    case "PE":
                    case "PI":
                    case "PR":
                    case "RJ":
                    case "RN":
                    case "RO":
                    case "RR":
                    case "RS":
                    case "SC":
                    case "SE":
                    case "SP":
                    case "TO":
                        // 1 selects pro.rs; any other value, including 2, selects hom.rs.
                        if (tipoAmbiente == 1)
                        {

                            addLog("- Criando WS");
                            pro.rs.StatusServico.MDFeStatusServico wsrc = new pro.rs.StatusServico.MDFeStatusServico();

                            addLog("- Limpando Certificados", wsrc.Url);
                            // Clearing before adding means exactly one certificate goes with the
                            // request.
                            wsrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            wsrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            wsrc.mdfeCabecMsgValue = new pro.rs.StatusServico.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            wsrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                     // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            wsrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;          // coloca atributo cabEcMsg no campo versaoDados

                            // retWS holds the response's OuterXml and stays unchanged if the call
                            // throws.
                            retWS = wsrc.mdfeStatusServicoMDF(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        else
                        {
                            addLog("- Criando WS");
                            // Hom.rs mirror of the production branch, with identical header
                            // filling.
                            hom.rs.StatusServico.MDFeStatusServico whrc = new hom.rs.StatusServico.MDFeStatusServico();

                            addLog("- Limpando Certificados", whrc.Url);
                            whrc.ClientCertificates.Clear();
                            addLog("- Adicionando Certificado");
                            whrc.ClientCertificates.Add(certificado); //Adiciona o certificado

                            addLog("- Criando Cabeçalho (Versao_Dados = " + this.versao_dados + "   Codigo_UF = " + this.codigo_uf + ")");
                            whrc.mdfeCabecMsgValue = new hom.rs.StatusServico.mdfeCabecMsg();     // Cria cabecalho
                            addLog("- Usou cUF = " + this.codigo_uf);
                            whrc.mdfeCabecMsgValue.cUF = this.codigo_uf;                     // coloca atributo cabEcMsg no campo cUF
                            addLog("- Usou versao_dados = " + this.versao_dados);
                            whrc.mdfeCabecMsgValue.versaoDados = this.versao_dados;          // coloca atributo cabEcMsg no campo versaoDados

                            retWS = whrc.mdfeStatusServicoMDF(DOC).OuterXml;

                            addLog("- Resposta WS = " + retWS);
                            addLog("Final");
                        }
                        break;

                    default:
                        msgResultado = "UF não encontrada :" + siglaUF;
                        return 1;
                }
                // Same fixed success text as the other service methods; the caller has to read
                // retWS for the actual result.
                msgResultado = "0 - WS de Retorno de Recepção acessado com sucesso.";
                return 0;
            }
            catch (System.Exception e)
            {
                // Any exception from parsing, the network call or logging is returned here as code
                // 1 with its message.
                msgResultado = e.Message;
                return 1;
            }
        }
    }
}
