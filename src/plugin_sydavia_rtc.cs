/*
 * Converts RPS requests from the nfsetipos classes into a national DPS document and sends it over
 * SOAP to a municipal web service. It then rewrites the service's replies as ABRASF-style XML
 * strings. On the send path, ConverteEnviarLoteRpsEnvio builds a TCDPS, using MontaTribFed and
 * CalculavRetCsll for federal taxes. BeltaroEnviarLoteRpsSincrono serializes it, patches the XML
 * text, wraps it with MontaSoapEnvioDPS or MontaSoapEnvioDPSV101, signs it and posts it through
 * TransmiteHttps. The operations share state through the folder lotes\<cnpj>\: a successful send
 * stores the reply there, and in synchronous mode the lot and RPS queries read that file instead
 * of calling the service. Most branches depend on per-CNPJ settings read through
 * BuscaComplementosConfigurador, such as EnvioSincrono, VersaoDPS and Timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;

namespace plugins
{
    /// <summary>
    /// Plugin behind IPluginSolucao for this service. Every Beltaro* operation returns its outcome
    /// as an XML document in the ref resposta string rather than as a return value, so callers read
    /// resposta for both success and error answers.
    /// </summary>
    public class plugin_sydavia_rtc : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// VERSAONOVA is the value Versao reports. VERSAO only adds a "v" prefix and appears in log
        /// lines, so each log entry shows which plugin version wrote it.
        /// </summary>
        private const string VERSAONOVA = "20260730.1";
        private const string VERSAO = "v" + VERSAONOVA;
        /// <summary>
        /// DPS schema namespace. The send path strips it as a default declaration from the
        /// serialized XML and re-declares it on the element carrying the Id attribute.
        /// MontaSoapEnvioDPSV101 also binds the nfse prefix to it.
        /// </summary>
        private const string NAMESPACE = "http://www.sped.fazenda.gov.br/nfse";

        /// <summary>
        /// Reports VERSAONOVA without the "v" prefix that the log lines use.
        /// </summary>
        public void Versao(ref string versao) => versao = VERSAONOVA;

        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // Only a production endpoint is given. The homologation value stays empty, so the
            // plugin itself offers no separate test address.
            producao = "https://nfe.sgpcloud.net:9070/IssWeb-ejb/IssWebWSNacional/IssWebWSNacionalPortType?wsdl";
            homologacao = "";
        }

        private static bool ValidaCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                                               System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Matches the shape of a RemoteCertificateValidationCallback. It logs the server
            // certificate subject and accepts the connection only when SslPolicyErrors is None, so
            // any name mismatch or chain problem rejects it.
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        // =====================================================================
        // EnviarLoteRps
        // =====================================================================
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url,
                                      System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                      ref string resposta)
        {
            // The lot is only sent when the prestador's EnvioSincrono setting is "sim" (compared
            // case-insensitively). It then goes out through the synchronous method with tentativas
            // and intervalo both 1. For any other setting the answer is the not-implemented
            // message.
            Log.WriteLine("plugin_sydavia_rtc BeltaroEnviarLoteRps " + VERSAO);
            string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "EnvioSincrono").Equals("sim", StringComparison.OrdinalIgnoreCase))
                BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 1, ref resposta);
            else
                resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRps");
        }

        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url,
                                               System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                               int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_sydavia_rtc BeltaroEnviarLoteRpsSincrono " + VERSAO);
            // Rejects the lot before any conversion or network traffic when the first RPS has no
            // tpRetPisCofins. resposta then already holds the error document from
            // RetornoErrotpRetPisCofins.
            if (!ValidaCampotpRetPisCofins(envio, ref resposta))
                return;

            try
            {
                // The VersaoDPS setting drives three later choices: the versao attribute written
                // on the DPS root, which envelope builder wraps it, and the SOAPAction sent. Only
                // the exact value "1.01" selects the alternative envelope and action.
                string versao   = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "VersaoDPS");
                // Only ListaRps[0] is converted, so the DPS describes the first RPS of the lot
                // alone.
                var    TCDPSEnvio = ConverteEnviarLoteRpsEnvio(envio);

                // The Id is kept so the text rewrite below can find its quoted value and attach
                // the namespace declaration to the same element.
                string Id = TCDPSEnvio.infDPS.Id;
                if (certificado != null)
                {
                    Log.WriteLine("certificado versao: " + certificado.Version.ToString());
                    Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                }

                // Serialização removendo atributos XSI/XSD
                Stream stream = new MemoryStream(512000);
                // XmlSerializer writes to an in-memory stream, which is then read back whole and
                // decoded as UTF-8. The 512000 capacity is only the initial size; MemoryStream
                // grows as needed.
                XmlSerializer serializador = new XmlSerializer(typeof(nfse_sydavia_rtc.TCDPS));
                serializador.Serialize(stream, TCDPSEnvio);
                stream.Seek(0, SeekOrigin.Begin);
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, (Int32)stream.Length);
                string xmlDps = System.Text.Encoding.UTF8.GetString(data);

                // The serializer names the root after the class, TCDPS. The chain renames it to
                // DPS, dropping the xsi and xsd declarations in either order, and removes every
                // default declaration of NAMESPACE. It then prefixes the root as nfse:DPS and
                // appends xmlns=NAMESPACE right after the quoted Id value, so the element whose
                // attribute holds the Id becomes the one declaring the schema namespace. Finally
                // it deletes an XML declaration written exactly as <?xml version="1.0"?>. The
                // opening nfse: prefix only matches while versao is still "1.00".
                xmlDps = xmlDps
                    .Replace("TCDPS xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "DPS")
                    .Replace("TCDPS xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "DPS")
                    .Replace("TCDPS", "DPS")
                    .Replace(" xmlns=\"" + NAMESPACE + "\"", "")
                    .Replace("DPS versao=\"1.00\"", "nfse:DPS versao=\"1.00\"")
                    .Replace("</DPS>", "</nfse:DPS>")
                    .Replace("\"" + Id + "\"", "\"" + Id + "\" xmlns=\"" + NAMESPACE + "\"")
                    .Replace("<?xml version=\"1.0\"?>", "");

                // Runs after the prefixing because it searches for the already rewritten "nfse:DPS
                // versao=\"1.00\"". For a VersaoDPS of "1.01", the root becomes nfse:DPS
                // versao="1.01". An empty setting leaves the "1.00" that
                // ConverteEnviarLoteRpsEnvio always writes.
                if (!string.IsNullOrEmpty(versao))
                    xmlDps = xmlDps.Replace("nfse:DPS versao=\"1.00\"", "nfse:DPS versao=\"" + versao + "\"");

                Log.WriteLine("ENVIO convertido\r\n" + xmlDps);

                // MontaTribFed always fills vRetCSLL with F2 formatting, so a zero retention
                // serializes exactly as <vRetCSLL>0.00</vRetCSLL>. Only that text is stripped; any
                // non-zero amount stays in the document.
                if (xmlDps.Contains("<vRetCSLL>0.00</vRetCSLL>"))
                {
                    xmlDps = xmlDps.Replace("<vRetCSLL>0.00</vRetCSLL>", "");
                    Log.WriteLine("Envio alterado (removido vRetCSLL = 0.00)" + xmlDps);
                }

                string soap;
                // An exact, case-sensitive "1.01" picks the envelope that binds the nfse prefix to
                // NAMESPACE. Any other value, including an empty one, uses MontaSoapEnvioDPS.
                if (versao.Equals("1.01"))
                    soap = MontaSoapEnvioDPSV101(xmlDps);
                else
                    soap = MontaSoapEnvioDPS(xmlDps);

                XmlDocument xdoc = new XmlDocument();
                // The envelope is parsed into an XmlDocument because the signer works on a
                // document. Signing therefore happens after wrapping, on the infDPS element inside
                // the full envelope.
                xdoc.LoadXml(soap);

                string cnpjprestador = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                // Signing is skipped when no certificate is given or when naoassinarxmlenvio is
                // exactly "sim". That comparison is case-sensitive, unlike the EnvioSincrono
                // check. AssinaXML receives the element name infDPS and the attribute name Id, and
                // updates xdoc through ref.
                string naoassinarxmlenvio = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpjprestador, "naoassinarxmlenvio");

                if (certificado != null && !naoassinarxmlenvio.Equals("sim"))
                    AssinadorXml.AssinaXML(certificado, "infDPS", "Id", null, ref xdoc);

                // OuterXml reserializes the document, signed or not. This string, not xmlDps, goes
                // on the wire: TransmiteHttps uses a non-empty usarEsseSoap in place of the
                // envelope it would otherwise build from its xml argument.
                soap = xdoc.OuterXml;
                Log.WriteLine("ENVIO_SOAP assinado\r\n" + soap);

                // Only the SOAPAction differs between the two calls: "recepcionarDPS" for version
                // 1.01 and "nfse:RecepcionarDpsEnvio" otherwise. TransmiteHttps sends it in
                // quotes.
                if (versao.Equals("1.01"))
                    resposta = TransmiteHttps(xmlDps, url, certificado, cnpjprestador, "recepcionarDPS", "RecepcionarDpsResposta", soap);
                else
                    resposta = TransmiteHttps(xmlDps, url, certificado, cnpjprestador, "nfse:RecepcionarDpsEnvio", "RecepcionarDpsResposta", soap);

                // Success is detected by substring: a reply containing nNFSe anywhere is parsed
                // and stored. The same reply text is written twice under lotes\<cnpj>\, relative
                // to the process working directory. For example, RPS number 45, serie "A", Tipo 1
                // with first nNFSe 987 produces 45.A.1.xml and 987.xml, both holding the full
                // reply.
                if (resposta.Contains("nNFSe"))
                {
                    XmlDocument respAux = new XmlDocument();
                    respAux.LoadXml(resposta);
                    XmlNodeList listaNfse = respAux.GetElementsByTagName("nNFSe", "*");

                    string pasta = "lotes\\" + cnpjprestador + "\\";
                    var tipoRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;
                    if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);

                    // The RPS-keyed name is the protocol returned below plus ".xml".
                    // BeltaroConsultarLoteRps reads exactly that name, and BeltaroConsultarNfseRps
                    // rebuilds the same name from the RPS identification. Synchronous queries
                    // therefore depend on this file.
                    string nomearquivorps  = tipoRps.Numero + "." + tipoRps.Serie + "." + tipoRps.Tipo + ".xml";
                    string nomearquivonfse = listaNfse[0].InnerText + ".xml";
                    using (StreamWriter f = new StreamWriter(pasta + nomearquivorps))  { f.WriteLine(resposta); }
                    using (StreamWriter f = new StreamWriter(pasta + nomearquivonfse)) { f.WriteLine(resposta); }
                }

                // The second test also matches prefixed or closing tags such as
                // ns2:ListaMensagens>. Any element whose name ends in ListaMensagens sends the
                // reply down the error path, even when nNFSe was found and the files above were
                // already written.
                if (resposta.Contains("<ListaMensagens>") || resposta.Contains("ListaMensagens>"))
                {
                    XmlDocument docErro = new XmlDocument();
                    docErro.LoadXml(resposta);
                    // RetornaListaErros yields one entry per Codigo element. Missing parts are
                    // filled with E99, a generic message or "Verifique o log.", and all entries
                    // are joined into one ListaMensagemRetorno.
                    List<ErroNfse> erros = RetornaListaErros(docErro);

                    string menserro = string.Empty;
                    foreach (ErroNfse item in erros)
                    {
                        string cod  = !string.IsNullOrEmpty(item.Codigo)   ? item.Codigo   : "E99";
                        string msg  = !string.IsNullOrEmpty(item.Mensagem) ? item.Mensagem : "Erro desconhecido retornado pelo webservice da prefeitura.";
                        string corr = !string.IsNullOrEmpty(item.Correcao) ? item.Correcao : "Verifique o log.";
                        menserro += "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + msg + "</Mensagem><Correcao>" + corr + "</Correcao></MensagemRetorno>";
                    }

                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                               "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                               "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
                               "xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<ListaMensagemRetorno>" + menserro + "</ListaMensagemRetorno>" +
                               "</EnviarLoteRpsResposta>";
                }
                else
                {
                    // Padronização da resposta para compatibilidade com o Beltaro
                    XmlDocument xdocResp = new XmlDocument();
                    // LoadXml here only checks well-formedness, since the parsed document is not
                    // read further; a non-XML reply lands in the catch. The answer carries the
                    // request's NumeroLote, the local clock as DataRecebimento and
                    // Numero.Serie.Tipo as Protocolo, for example "45.A.1". That protocol ties
                    // later lot queries to the saved file.
                    xdocResp.LoadXml(resposta);

                    string dtResposta = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
                    var tipoRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;
                    string nomeProtocolo = tipoRps.Numero + "." + tipoRps.Serie + "." + tipoRps.Tipo;

                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                               "<DataRecebimento>" + dtResposta + "</DataRecebimento>" +
                               "<Protocolo>" + nomeProtocolo + "</Protocolo>" +
                               "</EnviarLoteRpsResposta>";
                }

                Log.WriteLine("RESPOSTA BeltaroEnviarLoteRps\n" + resposta);
            }
            catch (Exception ex)
            {
                // Any exception from conversion, serialization, signing, the HTTP call or reply
                // parsing ends here. Because HttpWebRequest throws WebException on error statuses,
                // service faults also arrive this way, as one E99 entry carrying the exception
                // message.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                           "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                           "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
                           "xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<ListaMensagemRetorno>" +
                           "<MensagemRetorno><Codigo>E99</Codigo>" +
                           "<Mensagem>" + ex.Message + "</Mensagem>" +
                           "<Correcao>Verificar Log do integrador para identificar erro.</Correcao></MensagemRetorno>" +
                           "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        // =====================================================================
        // ConsultarLoteRps
        // =====================================================================
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url,
                                          System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                          ref string resposta)
        {
            Log.WriteLine("plugin_sydavia_rtc BeltaroConsultarLoteRps " + VERSAO);
            string cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;

            // With EnvioSincrono set to "sim", no request is sent. Protocolo is used as a file
            // name stem under lotes\<cnpj>\, which matches the Numero.Serie.Tipo value the
            // synchronous send returned.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "EnvioSincrono").Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string xmlNfse = "lotes\\" + cnpj + "\\" + envio.ConsultarLoteRpsEnvio.Protocolo + ".xml";
                    XmlDocument xdoc = new XmlDocument();
                    string xmlnfse = string.Empty;
                    using (StreamReader sr = new StreamReader(xmlNfse))
                    {
                        xmlnfse = sr.ReadToEnd();
                        xdoc.LoadXml(xmlnfse);
                    }

                    // The verification code is cut from infNFSe's Id attribute: the first three
                    // characters are skipped and the next 50 kept, so the Id needs at least 53
                    // characters or Substring throws. Each list below holds elements with that
                    // local name in any namespace. The answer uses the first of each; an empty
                    // list gives a null item, and reading its InnerText throws into the catch.
                    string chaveNfse    = xdoc.GetElementsByTagName("infNFSe", "*")[0].Attributes["Id"].Value.Substring(3, 50);
                    XmlNodeList nNfse   = xdoc.GetElementsByTagName("nNFSe",   "*");
                    XmlNodeList dhProc  = xdoc.GetElementsByTagName("dhProc",  "*");
                    XmlNodeList opsimp  = xdoc.GetElementsByTagName("opSimpNac","*");
                    XmlNodeList serie   = xdoc.GetElementsByTagName("serie",   "*");
                    XmlNodeList nrps    = xdoc.GetElementsByTagName("nDPS",    "*");
                    // Builds a Situacao 4 answer with a single CompNfse. dhProc fills both
                    // DataEmissao fields and Competencia, while Tipo and Status are fixed at 1.
                    // MontaTagNfseXml and MontaTagChaveNfse append the stored reply and the key in
                    // the form those helpers produce.
                    resposta =
                        "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>4</Situacao>" +
                        "<ListaNfse><CompNfse><Nfse><InfNfse>" +
                        "<Numero>" + nNfse[0].InnerText + "</Numero>" +
                        "<CodigoVerificacao>" + chaveNfse + "</CodigoVerificacao>" +
                        "<DataEmissao>" + dhProc[0].InnerText + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps>" +
                        "<IdentificacaoRps><Numero>" + nrps[0].InnerText + "</Numero><Serie>" + serie[0].InnerText + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                        "<DataEmissao>" + dhProc[0].InnerText + "</DataEmissao><Status>1</Status>" +
                        "</Rps><Competencia>" + dhProc[0].InnerText + "</Competencia>" +
                        "<OptanteSimplesNacional>" + opsimp[0].InnerText + "</OptanteSimplesNacional>" +
                        "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                        Funcoes.FunGenericas.MontaTagNfseXml(xmlnfse) + Funcoes.FunGenericas.MontaTagChaveNfse(chaveNfse) +
                        "</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }
                catch (Exception ex)
                {
                    // A missing file, unparsable content or an absent tag all answer Situacao 3
                    // with an E99 message and no Correcao.
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                               "<Mensagem>" + ex.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            else
            {
                try
                {
                    // In asynchronous mode, the fragment from ConverteConsultarLoteRpsEnvio is
                    // posted with an empty usarEsseSoap. TransmiteHttps therefore wraps it in its
                    // default envelope under <nfse:ConsultarLoteDpsEnvio>, and the same string is
                    // used as the SOAPAction.
                    string ConsultaLoteRPS = ConverteConsultarLoteRpsEnvio(envio);
                    Log.WriteLine("ENVIO convertido\r\n" + ConsultaLoteRPS);
                    resposta = TransmiteHttps(ConsultaLoteRPS, url, certificado,
                                              envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item,
                                              "nfse:ConsultarLoteDpsEnvio", "ConsultarLoteDpsResposta", "");

                    // Runs before the substring tests. Empty ListaMensagens elements are dropped
                    // so they don't trigger the error branch. ns3 is removed both as a tag prefix
                    // and from xmlns:ns3 declarations, turning them into default declarations, and
                    // the NAMESPACE default is removed, so tests such as Contains("<nNFSe>") match
                    // plain tags.
                    resposta = resposta
                        .Replace("<ListaMensagens />", "")
                        .Replace("<ListaMensagens/>",  "")
                        .Replace("ns3:","")
                        .Replace(":ns3","")
                        .Replace(" xmlns=\"" + NAMESPACE + "\"", "");

                    XmlDocument xdoc = new XmlDocument();
                    // The reply is parsed before branching, so a non-XML reply goes to the catch
                    // and is answered with Situacao 1.
                    xdoc.LoadXml(resposta);

                    if (resposta.Contains("<ListaMensagens>"))
                    {
                        string situacao = "3";
                        // MontaMensagemRetorno overwrites situacao with the reply's first Situacao
                        // element, or leaves "3" when there is none.
                        string mensagem = MontaMensagemRetorno(resposta, ref situacao);
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<Situacao>" + situacao + "</Situacao>" +
                                   "<ListaMensagemRetorno>" + mensagem + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    }
                    else if (resposta.Contains("<nNFSe>"))
                    {
                        // Builds a Situacao 4 answer with one CompNfse per NFSe element.
                        // MontaCompNfse also returns the last non-empty NFSe number through
                        // numnota.
                        string numnota = "";
                        resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<Situacao>4</Situacao>" +
                                   "<ListaNfse>" + MontaCompNfse(xdoc, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, ref numnota) +
                                   "</ListaNfse></ConsultarLoteRpsResposta>";

                        // When a number was found, it is written as plain text to a file with no
                        // extension, named <cnpj>.<first child>.<second child> of the first
                        // IdentificacaoDps element. The children are taken by position in
                        // ChildNodes.
                        if (numnota != "")
                        {
                            string pasta = "lotes\\" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "\\";
                            if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);
                            XmlNodeList lstIdDps = xdoc.GetElementsByTagName("IdentificacaoDps", "*");
                            if (lstIdDps.Count > 0)
                            {
                                StreamWriter f = new StreamWriter(pasta + "\\" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + lstIdDps[0].ChildNodes[0].InnerText + "." + lstIdDps[0].ChildNodes[1].InnerText);
                                f.WriteLine(numnota);
                                f.Close();
                            }
                        }
                    }
                    else
                    {
                        // When the reply has neither messages nor notes, it is reported with its
                        // first Situacao value, or 1 when no Situacao element exists.
                        XmlNodeList lstSituacao = xdoc.GetElementsByTagName("Situacao", "*");
                        string situacao = lstSituacao != null && lstSituacao.Count > 0 ? lstSituacao[0].InnerText : "1";
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao + "</Situacao></ConsultarLoteRpsResposta>";
                    }
                }
                catch (Exception ex)
                {
                    // In this branch an exception answers Situacao 1 with E99 and a Correcao text,
                    // whereas the synchronous branch answers Situacao 3.
                    Log.WriteLine("ERRO: " + ex.Message);
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                               "<Mensagem>" + ex.Message + "</Mensagem>" +
                               "<Correcao>Verificar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno>" +
                               "</ConsultarLoteRpsResposta>";
                }
            }
        }

        // =====================================================================
        // ConsultarNfseRps
        // =====================================================================
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url,
                                          System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                          ref string resposta)
        {
            Log.WriteLine("plugin_sydavia_rtc BeltaroConsultarNfseRps " + VERSAO);
            string cnpj = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;

            // This operation only works in synchronous mode. It rebuilds Numero.Serie.Tipo.xml
            // from the requested IdentificacaoRps, the name the send path wrote, and answers from
            // that file. In any other mode it returns the not-implemented message.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "EnvioSincrono").Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var idRps = envio.ConsultarNfseRpsEnvio.IdentificacaoRps;
                    string xmlNfse = "lotes\\" + cnpj + "\\" + idRps.Numero + "." + idRps.Serie + "." + idRps.Tipo.ToString() + ".xml";
                    XmlDocument xdoc = new XmlDocument();
                    string xmlnfse = string.Empty;
                    using (StreamReader sr = new StreamReader(xmlNfse))
                    {
                        xmlnfse = sr.ReadToEnd();
                        xdoc.LoadXml(xmlnfse);
                    }

                    // Same extraction as the synchronous lot query: the Id must have at least 53
                    // characters, and every listed tag must exist, or the catch answers.
                    string chaveNfse    = xdoc.GetElementsByTagName("infNFSe", "*")[0].Attributes["Id"].Value.Substring(3, 50);
                    XmlNodeList nNfse   = xdoc.GetElementsByTagName("nNFSe",   "*");
                    XmlNodeList dhProc  = xdoc.GetElementsByTagName("dhProc",  "*");
                    XmlNodeList opsimp  = xdoc.GetElementsByTagName("opSimpNac","*");
                    XmlNodeList serie   = xdoc.GetElementsByTagName("serie",   "*");
                    XmlNodeList nrps    = xdoc.GetElementsByTagName("nDPS",    "*");

                    // Carries the same fields as the synchronous lot answer, but wraps the
                    // CompNfse directly in ConsultarNfseRpsResposta with no Situacao or ListaNfse.
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<CompNfse><Nfse><InfNfse>" +
                               "<Numero>" + nNfse[0].InnerText + "</Numero>" +
                               "<CodigoVerificacao>" + chaveNfse + "</CodigoVerificacao>" +
                               "<DataEmissao>" + dhProc[0].InnerText + "</DataEmissao>" +
                               "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps>" +
                               "<IdentificacaoRps><Numero>" + nrps[0].InnerText + "</Numero><Serie>" + serie[0].InnerText + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                               "<DataEmissao>" + dhProc[0].InnerText + "</DataEmissao><Status>1</Status>" +
                               "</Rps><Competencia>" + dhProc[0].InnerText + "</Competencia>" +
                               "<OptanteSimplesNacional>" + opsimp[0].InnerText + "</OptanteSimplesNacional>" +
                               "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                               Funcoes.FunGenericas.MontaTagNfseXml(xmlnfse) + Funcoes.FunGenericas.MontaTagChaveNfse(chaveNfse) +
                               "</InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                }
                catch (Exception ex)
                {
                    // The error answer has only a code and a message; there is no Correcao
                    // element.
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                               "<Mensagem>" + ex.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            else
                resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
        }

        // =====================================================================
        // ConsultarNfse
        // =====================================================================
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url,
                                       System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                       ref string resposta)
        {
            Log.WriteLine("plugin_sydavia_rtc BeltaroConsultarNfse " + VERSAO);
            // Always answers not implemented, whatever the settings or the request.
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        // =====================================================================
        // CancelarNfse
        // =====================================================================
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url,
                                      System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                      ref string resposta)
        {
            Log.WriteLine("plugin_sydavia_rtc BeltaroCancelarNfse " + VERSAO);
            // Cancellation is never sent to the service: every request gets one MensagemRetorno
            // with code 001 pointing to the city portal. The name comes from
            // municipiosSemCancelamento. For an unlisted code, TryGetValue sets nomeMunicipio to
            // null, concatenation treats it as empty, and the text has the name missing between
            // two spaces.
            string codigoMunicipio = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString();
            string nomeMunicipio   = "";
            municipiosSemCancelamento.TryGetValue(codigoMunicipio, out nomeMunicipio);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                          "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                          "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                          "<ListaMensagemRetorno>");
            // Mensagem and Correcao receive the same sentence.
            sb.AppendFormat("<MensagemRetorno><Codigo>{0}</Codigo><Mensagem>{1}</Mensagem><Correcao>{2}</Correcao></MensagemRetorno>",
                "001",
                "O municipio " + nomeMunicipio + " não disponibiliza cancelamento via webservice. A Solicitação de cancelamento deve ser feita no portal da prefeitura",
                "O municipio " + nomeMunicipio + " não disponibiliza cancelamento via webservice. A Solicitação de cancelamento deve ser feita no portal da prefeitura");
            sb.AppendLine("\n</ListaMensagemRetorno></CancelarNfseResposta>");
            resposta = sb.ToString();
        }

        // =====================================================================
        // Métodos de conversão — IdDps, TCDPS e demais tipos
        // =====================================================================
        public nfse_sydavia_rtc.TCDPS ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            string cnpjprestador         = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            // When this configured regimeEspecialTributacao value is non-empty, it is copied
            // verbatim into regEspTrib and replaces the mapping from RegimeEspecialTributacao
            // below.
            string cnpjpsoftregimeespecial = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpjprestador, "regimeEspecialTributacao");

            // Every field is read from the first RPS only; these locals shorten the many paths
            // below.
            var declaracaoOrig = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            var rpsOrig        = declaracaoOrig.Rps;
            var servicoOrig    = declaracaoOrig.Servico;
            var valoresOrig    = servicoOrig.Valores;

            nfse_sydavia_rtc.TCDPS dps = new nfse_sydavia_rtc.TCDPS();
            // "1.00" is the value the send path searches for when it applies the VersaoDPS setting
            // to the root.
            dps.versao  = "1.00";
            // The Id built next is "DPS" + service CodigoMunicipio + "2" + prestador document +
            // serie left-padded with zeros to 5 + numero padded to 15. For municipality 1234567,
            // CNPJ 11222333000144, serie "1" and numero "45", it is DPS1234567211222333000144
            // followed by 00001 and 000000000000045. PadLeft never truncates, so a longer serie or
            // numero makes the Id longer.
            dps.infDPS  = new nfse_sydavia_rtc.TCInfDPS();

            // Id — IdDps conforme formato da Receita Federal
            dps.infDPS.Id = "DPS" +
                servicoOrig.CodigoMunicipio.ToString() +
                "2" +
                declaracaoOrig.Prestador.CpfCnpj.Item +
                rpsOrig.IdentificacaoRps.Serie.PadLeft(5, '0') +
                rpsOrig.IdentificacaoRps.Numero.PadLeft(15, '0');

            // tpAmb is "1" only when Ambiente is exactly "p" (case-sensitive); any other value,
            // including null, gives "2".
            dps.infDPS.tpAmb      = envio.Ambiente == "p" ? "1" : "2";
            // The RPS date and time get the UTC offset of this machine's current local time, such
            // as "-03:00", taken from DateTime.Now rather than from DataEmissao. The unquoted T in
            // the format is copied literally.
            dps.infDPS.dhEmi      = rpsOrig.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + DateTime.Now.ToString("zzz");
            dps.infDPS.verAplic   = "1";
            dps.infDPS.serie      = rpsOrig.IdentificacaoRps.Serie;
            dps.infDPS.nDPS       = rpsOrig.IdentificacaoRps.Numero;
            dps.infDPS.dCompet    = declaracaoOrig.Competencia.ToString("yyyy-MM-dd");
            // tpEmit and verAplic are fixed at "1". cLocEmi repeats the service municipality used
            // in the Id.
            dps.infDPS.tpEmit     = "1";
            dps.infDPS.cLocEmi    = servicoOrig.CodigoMunicipio.ToString();

            // The substitution group is only created when RpsSubstituido is present. Each of the
            // replaced key, the reason text and the reason code is taken from the Servico field
            // first and falls back, field by field, to the RPS complement looked up by Numero,
            // Serie and Tipo. An empty fallback is stored as it comes.
            if (rpsOrig.RpsSubstituido != null)
            {
                string chNFSubstituida = servicoOrig.chNFSubstituida;
                if (string.IsNullOrEmpty(chNFSubstituida))
                    chNFSubstituida = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "chNFSubstituida", rpsOrig.IdentificacaoRps.Numero, rpsOrig.IdentificacaoRps.Serie, rpsOrig.IdentificacaoRps.Tipo);

                string motivoSubst = servicoOrig.motivoSubst;
                if (string.IsNullOrEmpty(motivoSubst))
                    motivoSubst = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "motivoSubst", rpsOrig.IdentificacaoRps.Numero, rpsOrig.IdentificacaoRps.Serie, rpsOrig.IdentificacaoRps.Tipo);

                string cMotivo = servicoOrig.cMotivo;
                if (string.IsNullOrEmpty(cMotivo))
                    cMotivo = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "cMotivo", rpsOrig.IdentificacaoRps.Numero, rpsOrig.IdentificacaoRps.Serie, rpsOrig.IdentificacaoRps.Tipo);

                dps.infDPS.subst         = new nfse_sydavia_rtc.TCSubstituicao();
                dps.infDPS.subst.chSubstda = chNFSubstituida;
                dps.infDPS.subst.cMotivo   = cMotivo;
                dps.infDPS.subst.xMotivo   = motivoSubst;
            }

            // Prestador
            dps.infDPS.prest        = new nfse_sydavia_rtc.TCInfoPrestador();
            // regTrib is created up front so that both blocks below can fill it.
            dps.infDPS.prest.regTrib = new nfse_sydavia_rtc.TCRegTrib();

            // The choice element that carried the document decides between CNPJ and CPF. The value
            // is the LoteRps document (cnpjprestador), while the Id above used
            // declaracaoOrig.Prestador.
            if (declaracaoOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                dps.infDPS.prest.CNPJ = cnpjprestador;
            else
                dps.infDPS.prest.CPF  = cnpjprestador;

            // Only the municipal registration is sent; address, name, phone, email and CAEPF are
            // explicitly set to null.
            dps.infDPS.prest.IM     = declaracaoOrig.Prestador.InscricaoMunicipal;
            dps.infDPS.prest.end    = null;
            dps.infDPS.prest.xNome  = null;
            dps.infDPS.prest.fone   = null;
            dps.infDPS.prest.email  = null;
            dps.infDPS.prest.CAEPF  = null;

            // RegTrib
            int opSimpNac = 0;
            // Maps to opSimpNac: OptanteSimplesNacional 2 gives "1". Otherwise
            // RegimeEspecialTributacao 5 gives "2", and 6 or any other value gives "3". For
            // example, optante 1 with regime 0 gives "3". The int copy feeds the pAliq decision
            // further down.
            if (declaracaoOrig.OptanteSimplesNacional.Equals((sbyte)2))
            {
                dps.infDPS.prest.regTrib.opSimpNac = "1"; opSimpNac = 1;
            }
            else
            {
                switch (declaracaoOrig.RegimeEspecialTributacao)
                {
                    case 5: dps.infDPS.prest.regTrib.opSimpNac = "2"; opSimpNac = 2; break;
                    case 6: dps.infDPS.prest.regTrib.opSimpNac = "3"; opSimpNac = 3; break;
                    default: dps.infDPS.prest.regTrib.opSimpNac = "3"; opSimpNac = 3; break;
                }
            }

            // Without a configured value, the regime code maps as 0→"0", 1→"3", 2→"2", 3→"6" and
            // 4→"1"; 5, 6 and any other code give "0". A configured value is used as it stands.
            if (!string.IsNullOrEmpty(cnpjpsoftregimeespecial))
                dps.infDPS.prest.regTrib.regEspTrib = cnpjpsoftregimeespecial;
            else
                switch (declaracaoOrig.RegimeEspecialTributacao)
                {
                    case 0:  dps.infDPS.prest.regTrib.regEspTrib = "0"; break;
                    case 1:  dps.infDPS.prest.regTrib.regEspTrib = "3"; break;
                    case 2:  dps.infDPS.prest.regTrib.regEspTrib = "2"; break;
                    case 3:  dps.infDPS.prest.regTrib.regEspTrib = "6"; break;
                    case 4:  dps.infDPS.prest.regTrib.regEspTrib = "1"; break;
                    case 5:  dps.infDPS.prest.regTrib.regEspTrib = "0"; break;
                    case 6:  dps.infDPS.prest.regTrib.regEspTrib = "0"; break;
                    default: dps.infDPS.prest.regTrib.regEspTrib = "0"; break;
                }

            // Tomador
            if (declaracaoOrig.Tomador != null)
            {
                // The tomador group exists only when the RPS has a Tomador; otherwise toma stays
                // null.
                dps.infDPS.toma     = new nfse_sydavia_rtc.TCInfoPessoa();
                dps.infDPS.toma.CAEPF = null;

                // A tomador is foreign when its address Uf uppercases to "EX". This single flag
                // sends the document to NIF and the address to endExt.
                bool tomaestrangeiro = (declaracaoOrig.Tomador.Endereco != null &&
                                        !string.IsNullOrEmpty(declaracaoOrig.Tomador.Endereco.Uf) &&
                                        declaracaoOrig.Tomador.Endereco.Uf.ToUpper().Equals("EX"));
                Log.WriteLine("Estrangeiro=> " + tomaestrangeiro);

                // The document is only set when it is non-empty. A national tomador gets CNPJ or
                // CPF according to the choice element; a foreign one gets NIF whatever the
                // document kind.
                if (declaracaoOrig.Tomador.IdentificacaoTomador != null &&
                    declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj != null &&
                    !string.IsNullOrEmpty(declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item))
                {
                    if (!tomaestrangeiro)
                    {
                        if (declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                            dps.infDPS.toma.CNPJ = declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                        else
                            dps.infDPS.toma.CPF  = declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    else
                        dps.infDPS.toma.NIF = declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                }

                if (declaracaoOrig.Tomador.IdentificacaoTomador != null)
                    dps.infDPS.toma.IM = declaracaoOrig.Tomador.IdentificacaoTomador.InscricaoMunicipal;

                // RazaoSocial is copied even when null or empty.
                dps.infDPS.toma.xNome = declaracaoOrig.Tomador.RazaoSocial;

                if (declaracaoOrig.Tomador.Endereco != null)
                {
                    dps.infDPS.toma.end          = new nfse_sydavia_rtc.TCEndereco();
                    dps.infDPS.toma.end.xLgr     = declaracaoOrig.Tomador.Endereco.Endereco;
                    dps.infDPS.toma.end.nro      = declaracaoOrig.Tomador.Endereco.Numero;
                    dps.infDPS.toma.end.xCpl     = declaracaoOrig.Tomador.Endereco.Complemento;
                    dps.infDPS.toma.end.xBairro  = declaracaoOrig.Tomador.Endereco.Bairro;
                    if (!tomaestrangeiro)
                    {
                        // For a national address, a country code that is positive and not 1058
                        // sets cMun to "9999999"; otherwise cMun is the tomador's municipality
                        // code. Both cases pad the CEP with zeros to 8 digits, so "1310100"
                        // becomes "01310100".
                        if (declaracaoOrig.Tomador.Endereco.CodigoPais > 0 && declaracaoOrig.Tomador.Endereco.CodigoPais != 1058)
                        {
                            dps.infDPS.toma.end.endNac        = new nfse_sydavia_rtc.TCEnderNac();
                            dps.infDPS.toma.end.endNac.cMun   = "9999999";
                            dps.infDPS.toma.end.endNac.CEP    = declaracaoOrig.Tomador.Endereco.Cep.PadLeft(8, '0');
                        }
                        else
                        {
                            dps.infDPS.toma.end.endNac        = new nfse_sydavia_rtc.TCEnderNac();
                            dps.infDPS.toma.end.endNac.cMun   = declaracaoOrig.Tomador.Endereco.CodigoMunicipio.ToString();
                            dps.infDPS.toma.end.endNac.CEP    = declaracaoOrig.Tomador.Endereco.Cep.PadLeft(8, '0');
                        }
                    }
                    else
                    {
                        // For a foreign address, cPais is fixed at "EX" and the city at
                        // "EXTERIOR". The postal code is the raw Cep, and the state or province is
                        // the Uf, which on this path always uppercases to "EX".
                        dps.infDPS.toma.end.endExt              = new nfse_sydavia_rtc.TCEnderExt();
                        dps.infDPS.toma.end.endExt.cPais        = "EX";
                        dps.infDPS.toma.end.endExt.cEndPost      = declaracaoOrig.Tomador.Endereco.Cep;
                        dps.infDPS.toma.end.endExt.xCidade       = "EXTERIOR";
                        dps.infDPS.toma.end.endExt.xEstProvReg   = declaracaoOrig.Tomador.Endereco.Uf;
                    }
                }

                // Phone and email are copied only when a Contato object exists.
                if (declaracaoOrig.Tomador.Contato != null)
                {
                    dps.infDPS.toma.fone  = declaracaoOrig.Tomador.Contato.Telefone;
                    dps.infDPS.toma.email = declaracaoOrig.Tomador.Contato.Email;
                }
            }

            // Serviço
            dps.infDPS.serv          = new nfse_sydavia_rtc.TCServ();
            // Place of service is always the service municipality code; no other locPrest form is
            // filled.
            dps.infDPS.serv.locPrest = new nfse_sydavia_rtc.TCLocPrest();
            // Sempre usa cLocPrestacao
            dps.infDPS.serv.locPrest.cLocPrestacao = servicoOrig.CodigoMunicipio.ToString();

            dps.infDPS.serv.cServ          = new nfse_sydavia_rtc.TCCServ();
            // cTribNac is ItemListaServico unchanged. An empty municipal code becomes null rather
            // than an empty string.
            dps.infDPS.serv.cServ.cTribNac = servicoOrig.ItemListaServico;
            dps.infDPS.serv.cServ.cTribMun = string.IsNullOrEmpty(servicoOrig.CodigoTributacaoMunicipio) ? null : servicoOrig.CodigoTributacaoMunicipio;

            // Every run of whitespace, including line breaks, becomes one space, so "Item 1\r\n
            // Item 2" becomes "Item 1 Item 2". The text is then cut to 1200 characters. Both steps
            // write back into servicoOrig, so the caller's request object is changed too.
            servicoOrig.Discriminacao = Regex.Replace(servicoOrig.Discriminacao, @"\s+", " ");
            if (servicoOrig.Discriminacao.Length > 1200)
                servicoOrig.Discriminacao = servicoOrig.Discriminacao.Substring(0, Math.Min(1200, servicoOrig.Discriminacao.Length));

            dps.infDPS.serv.cServ.xDescServ = servicoOrig.Discriminacao;

            // A non-null CodigoNbs, even an empty one, wins, with its dots removed: "1.0101.10.00"
            // becomes "101011000". Otherwise a non-empty CodigoNBS complement is used the same
            // way; if neither is present, cNBS stays unset.
            if (declaracaoOrig.Servico.CodigoNbs != null)
                dps.infDPS.serv.cServ.cNBS = declaracaoOrig.Servico.CodigoNbs.Replace(".", "");
            else
            {
                string codigoNbs = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "CodigoNBS", rpsOrig.IdentificacaoRps.Numero, rpsOrig.IdentificacaoRps.Serie, rpsOrig.IdentificacaoRps.Tipo);
                if (!string.IsNullOrEmpty(codigoNbs))
                    dps.infDPS.serv.cServ.cNBS = codigoNbs.Replace(".", "");
            }

            dps.infDPS.serv.obra      = null;
            dps.infDPS.serv.atvEvento = null;

            // The process number goes into xInfComp; infoCompl is only created when that number is
            // non-empty.
            if (!string.IsNullOrEmpty(servicoOrig.NumeroProcesso))
            {
                dps.infDPS.serv.infoCompl      = new nfse_sydavia_rtc.TCInfoCompl();
                dps.infDPS.serv.infoCompl.xInfComp = servicoOrig.NumeroProcesso;
            }

            // Valores
            dps.infDPS.valores           = new nfse_sydavia_rtc.TCInfoValores();
            dps.infDPS.valores.vServPrest = new nfse_sydavia_rtc.TCVServPrest();
            dps.infDPS.valores.vServPrest.vReceb = null;
            // decimal.ToString() follows the current culture, and a comma is replaced by a dot, so
            // "1500,50" becomes "1500.50". Digits are not padded, so 1500.5m stays "1500.5".
            // vReceb is always null.
            dps.infDPS.valores.vServPrest.vServ  = valoresOrig.ValorServicos.ToString().Replace(",", ".");

            // The discount group appears when either discount is positive, and the one that is not
            // positive stays null.
            if (valoresOrig.DescontoIncondicionado > 0 || valoresOrig.DescontoCondicionado > 0)
            {
                dps.infDPS.valores.vDescCondIncond         = new nfse_sydavia_rtc.TCVDescCondIncond();
                dps.infDPS.valores.vDescCondIncond.vDescIncond = valoresOrig.DescontoIncondicionado > 0 ? valoresOrig.DescontoIncondicionado.ToString().Replace(",", ".") : null;
                dps.infDPS.valores.vDescCondIncond.vDescCond   = valoresOrig.DescontoCondicionado  > 0 ? valoresOrig.DescontoCondicionado.ToString().Replace(",", ".")  : null;
            }

            dps.infDPS.valores.vDedRed = null;
            // Deductions are sent only when ValorDeducoes is both flagged as specified and
            // positive.
            if (valoresOrig.ValorDeducoesSpecified && valoresOrig.ValorDeducoes > 0)
            {
                dps.infDPS.valores.vDedRed      = new nfse_sydavia_rtc.TCInfoDedRed();
                dps.infDPS.valores.vDedRed.vDR  = valoresOrig.ValorDeducoes.ToString().Replace(",", ".");
            }

            dps.infDPS.valores.trib          = new nfse_sydavia_rtc.TCInfoTributacao();
            dps.infDPS.valores.trib.tribMun  = new nfse_sydavia_rtc.TCTribMunicipal();

            // IssRetido 2 gives "1"; 1 or any other value gives "2". tpRetISSQN is therefore only
            // ever "1" or "2".
            switch (servicoOrig.IssRetido)
            {
                case 1: dps.infDPS.valores.trib.tribMun.tpRetISSQN = "2"; break;
                case 2: dps.infDPS.valores.trib.tribMun.tpRetISSQN = "1"; break;
                default: dps.infDPS.valores.trib.tribMun.tpRetISSQN = "2"; break;
            }

            // ExigibilidadeISS maps 1→"1", 2→"4", 3→"2" and 4→"3"; any other value gives "1".
            switch (servicoOrig.ExigibilidadeISS)
            {
                case 1: dps.infDPS.valores.trib.tribMun.tribISSQN = "1"; break;
                case 2: dps.infDPS.valores.trib.tribMun.tribISSQN = "4"; break;
                case 3: dps.infDPS.valores.trib.tribMun.tribISSQN = "2"; break;
                case 4: dps.infDPS.valores.trib.tribMun.tribISSQN = "3"; break;
                default: dps.infDPS.valores.trib.tribMun.tribISSQN = "1"; break;
            }

            // With AliquotaDecimais set to "4", an Aliquota of 2.5 is formatted with "N4" in the
            // current culture and parsed back, giving 2.5000. Without the setting it is rounded to
            // two places. A formatting or parsing failure is only logged, and the raw Aliquota is
            // kept.
            decimal aliquotarps = valoresOrig.Aliquota;

            try
            {
                string cnpjdecimais = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpjprestador, "AliquotaDecimais");
                aliquotarps = !string.IsNullOrEmpty(cnpjdecimais)
                    ? decimal.Parse(valoresOrig.Aliquota.ToString("N" + cnpjdecimais))
                    : decimal.Parse(valoresOrig.Aliquota.ToString("########0.00"));
            }
            catch (Exception ex) { Log.WriteLine("Erro AliquotaDecimais: " + ex.Message); }

            // For OptanteSimplesNacional 1, a configured AliquotaSimplesNacional replaces the
            // rate, parsed in the current culture. removeValorIss set exactly to "sim" then forces
            // it to 0. A parse failure here is not caught locally and reaches the send path's
            // catch.
            if (declaracaoOrig.OptanteSimplesNacional == 1)
            {
                string alqsimples = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpjprestador, "AliquotaSimplesNacional");
                if (!string.IsNullOrEmpty(alqsimples))
                {
                    aliquotarps = decimal.Parse(alqsimples);
                    if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpjprestador, "removeValorIss").Equals("sim"))
                        aliquotarps = 0;
                }
            }

            // pAliq is only filled when opSimpNac is 3 and ISS is retained. Since tpRetISSQN is
            // never "3", this means IssRetido 2. It uses invariant formatting with two decimals,
            // so 2.5 gives "2.50" and 5.126 gives "5.13".
            dps.infDPS.valores.trib.tribMun.pAliq = null;
            if (opSimpNac == 3)
            {
                if (dps.infDPS.valores.trib.tribMun.tpRetISSQN.Equals("1") || dps.infDPS.valores.trib.tribMun.tpRetISSQN.Equals("3"))
                    dps.infDPS.valores.trib.tribMun.pAliq = aliquotarps.ToString("########0.00", System.Globalization.CultureInfo.InvariantCulture);
            }

            // TribFed — retenções federais
            dps.infDPS.valores.trib.tribFed = MontaTribFed(declaracaoOrig, envio);
            // The approximate tax totals come from the RPS complements ValorAprTributos,
            // ValorAprTributosEstad and ValorAprTributosMunic. Missing or empty values become
            // "0.00", and other values pass through as text without reformatting.
            dps.infDPS.valores.trib.totTrib = new nfse_sydavia_rtc.TCTribTotal();

            string ValorAprTributos      = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "ValorAprTributos",      rpsOrig.IdentificacaoRps.Numero, rpsOrig.IdentificacaoRps.Serie, rpsOrig.IdentificacaoRps.Tipo);
            string ValorAprTributosEstad = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "ValorAprTributosEstad", rpsOrig.IdentificacaoRps.Numero, rpsOrig.IdentificacaoRps.Serie, rpsOrig.IdentificacaoRps.Tipo);
            string ValorAprTributosMunic = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "ValorAprTributosMunic", rpsOrig.IdentificacaoRps.Numero, rpsOrig.IdentificacaoRps.Serie, rpsOrig.IdentificacaoRps.Tipo);

            if (string.IsNullOrEmpty(ValorAprTributos))      ValorAprTributos      = "0.00";
            if (string.IsNullOrEmpty(ValorAprTributosEstad)) ValorAprTributosEstad = "0.00";
            if (string.IsNullOrEmpty(ValorAprTributosMunic)) ValorAprTributosMunic = "0.00";

            dps.infDPS.valores.trib.totTrib.vTotTrib              = new nfse_sydavia_rtc.TCTribTotalMonet();
            dps.infDPS.valores.trib.totTrib.vTotTrib.vTotTribFed  = ValorAprTributos;
            dps.infDPS.valores.trib.totTrib.vTotTrib.vTotTribEst  = ValorAprTributosEstad;
            dps.infDPS.valores.trib.totTrib.vTotTrib.vTotTribMun  = ValorAprTributosMunic;

            // The returned object is only serialized and rewritten by the caller; no XML exists
            // yet at this point.
            return dps;
        }

        public string ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            // Returns three nfse:-prefixed elements with no root and no prefix declaration. It
            // only becomes well-formed after TransmiteHttps wraps it in its default envelope,
            // which declares nfse. Values are inserted as they are.
            return "<nfse:CNPJ>" + orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "</nfse:CNPJ>" +
                   "<nfse:IM>"   + orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal + "</nfse:IM>" +
                   "<nfse:Protocolo>" + orig.ConsultarLoteRpsEnvio.Protocolo + "</nfse:Protocolo>";
        }

        // =====================================================================
        // Transmissão HTTP
        // =====================================================================
        public string TransmiteHttps(string xml, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                     string cnpj, string operacao, string TagResposta, string usarEsseSoap)
        {
            // The default envelope wraps xml in an element named by operacao. For example,
            // "nfse:ConsultarLoteDpsEnvio" gives
            // <nfse:ConsultarLoteDpsEnvio>…</nfse:ConsultarLoteDpsEnvio>, with nfse declared on
            // the Envelope.
            string sSoapEnvio = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://www.sydavia.com.br/nfse-nacional\">" +
                                " <soapenv:Header/>" +
                                "<soapenv:Body>" +
                                "<"  + operacao + ">" + xml + "</" + operacao + ">" +
                                "</soapenv:Body>" +
                                "</soapenv:Envelope>";

            // A non-empty usarEsseSoap replaces the envelope entirely. xml and operacao then only
            // affect the SOAPAction header and the log.
            if (!string.IsNullOrEmpty(usarEsseSoap))
                sSoapEnvio = usarEsseSoap;

            Log.WriteLine("Soap:\n" + sSoapEnvio);

            // ServicePointManager settings are process-wide and apply to every later
            // HttpWebRequest, not only this one. DesativaProtocolo set to "sim" leaves whatever
            // was configured before. Setting Expect100Continue to false sends the body without
            // waiting for a 100 Continue reply.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "DesativaProtocolo").Equals("sim"))
                Log.WriteLine("Protocolo SSL desativado");
            else
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            Log.WriteLine("url: " + url + " - operacao: " + operacao);

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            if (certificado != null)
                webRequest.ClientCertificates.Add(certificado);

            webRequest.Method = "POST";
            webRequest.Headers.Add("SOAPAction", "\"" + operacao + "\"");
            webRequest.ContentType = "text/xml;charset=UTF-8";

            int timeout = 0;
            // HttpWebRequest.Timeout is in milliseconds. An empty, non-numeric, zero or negative
            // setting falls back to 900000, which is fifteen minutes.
            int.TryParse(Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim(), out timeout);
            if (timeout <= 0) timeout = 900000;
            else Log.WriteLine("Timeout configurado: " + timeout.ToString());
            webRequest.Timeout = timeout;

            // ContentLength must be the UTF-8 byte count, not the string length, because accented
            // characters take more bytes; "ção" is 3 characters but 5 bytes.
            byte[] byteArray = Encoding.UTF8.GetBytes(sSoapEnvio);
            webRequest.ContentLength = byteArray.Length;
            Stream dataStream = webRequest.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            // GetResponse throws WebException for error statuses, so such replies never reach the
            // lines below and are handled by the callers' catch blocks.
            HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            // After reading, the lowercase mensagem, codigo and correcao tags are capitalized.
            // This lets the case-sensitive lookup of Mensagem in MontaMensagemRetorno and the
            // ABRASF-style answers see one spelling.
            string retorno = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();

            // Normaliza tags de mensagem retornadas em minúsculo
            retorno = retorno
                .Replace("<mensagem>", "<Mensagem>").Replace("</mensagem>", "</Mensagem>")
                .Replace("<codigo>",   "<Codigo>").Replace("</codigo>",   "</Codigo>")
                .Replace("<correcao>", "<Correcao>").Replace("</correcao>", "</Correcao>");

            Log.WriteLine("Resposta Prefeitura:\n" + retorno);
            return retorno;
        }

        // =====================================================================
        // Métodos auxiliares de montagem de respostas
        // =====================================================================
        private string MontaCompNfse(XmlDocument xdoc, string cnpj, ref string numNota)
        {
            string retorna = "";
            // Collects every element whose local name is NFSe, in any namespace, and builds one
            // CompNfse per element.
            XmlNodeList infNfse = xdoc.GetElementsByTagName("NFSe", "*");
            foreach (XmlNode item in infNfse)
            {
                XmlDocument xdocNfse = new XmlDocument();
                // Each NFSe is copied into its own document so that ObterInnerText searches only
                // inside it. Searching xdoc would return the first NFSe's values every time.
                xdocNfse.LoadXml(item.OuterXml);

                string nNFSe   = ObterInnerText(xdocNfse, "nNFSe");
                string nDFSe   = ObterInnerText(xdocNfse, "nDFSe");
                string dhProc  = ObterInnerText(xdocNfse, "dhProc");
                string nDPS    = ObterInnerText(xdocNfse, "nDPS");
                string serie   = ObterInnerText(xdocNfse, "serie");
                string dhEmi   = ObterInnerText(xdocNfse, "dhEmi");
                string dtcom   = ObterInnerText(xdocNfse, "dCompet");
                // A date-only dhEmi, such as a 10-character yyyy-MM-dd value, gets T00:00:00
                // appended. An empty value also gets it and becomes "T00:00:00".
                if (dhEmi.Length < 12) dhEmi += "T00:00:00";

                // numNota ends up holding the last non-empty NFSe number in document order.
                if (!string.IsNullOrEmpty(nNFSe)) numNota = nNFSe;

                retorna += "<CompNfse><Nfse><InfNfse>" +
                           "<Numero>" + nNFSe + "</Numero>" +
                           "<CodigoVerificacao>" + nDFSe + "</CodigoVerificacao>" +
                           "<DataEmissao>" + dhProc + "</DataEmissao>";

                // The declaration block is added only when nDPS was found. Competencia always gets
                // T00:00:00 appended to dCompet.
                if (!string.IsNullOrEmpty(nDPS))
                    retorna += "<DeclaracaoPrestacaoServico>" +
                               "<InfDeclaracaoPrestacaoServico>" +
                               "<Rps>" +
                               "<IdentificacaoRps><Numero>" + nDPS + "</Numero><Serie>" + serie + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                               "<DataEmissao>" + dhEmi + "</DataEmissao><Status>1</Status>" +
                               "</Rps>" +
                               "<Competencia>" + dtcom + "T00:00:00</Competencia>" +
                               "</InfDeclaracaoPrestacaoServico>" +
                               "</DeclaracaoPrestacaoServico>";

                retorna += "</InfNfse></Nfse></CompNfse>";
            }
            return retorna;
        }

        private string MontaMensagemRetorno(string resp, ref string situacao)
        {
            string mensret = "";
            situacao = "3";
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(resp);
            // Each Mensagem element is treated as a container whose children are read by position.
            XmlNodeList msgerros  = xdoc.GetElementsByTagName("Mensagem", "*");
            XmlNodeList situacoes = xdoc.GetElementsByTagName("Situacao", "*");

            foreach (XmlNode msgerro in msgerros)
            {
                // The first child is the code, the second the message and the third the
                // correction. A missing child gives E99 or "Mensagem não retornada", and a missing
                // or empty third child gives the default correction. A Mensagem holding plain text
                // has that text as its only child, so the text is read as a code. Entries whose
                // code is empty or 8 or more characters long are dropped: "E160" is kept,
                // "12345678" is not.
                string codigo = msgerro.ChildNodes.Item(0) != null ? msgerro.ChildNodes.Item(0).InnerText : "E99";
                string msgE   = msgerro.ChildNodes.Item(1) != null ? msgerro.ChildNodes.Item(1).InnerText : "Mensagem não retornada";
                string msgC   = msgerro.ChildNodes.Item(2) != null && msgerro.ChildNodes.Item(2).InnerText != "" ? msgerro.ChildNodes.Item(2).InnerText : "Verificar log do integrador.";
                if (!string.IsNullOrEmpty(codigo) && codigo.Length < 8)
                    mensret += "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + msgE + "</Mensagem><Correcao>" + msgC + "</Correcao></MensagemRetorno>";
            }

            // situacao takes the first Situacao element's text, or keeps the "3" set above.
            if (situacoes.Count > 0)
                situacao = situacoes[0].InnerText;

            // When no entry survives, a single generic E99 entry is returned, so the list is never
            // empty.
            if (string.IsNullOrEmpty(mensret))
                mensret = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Mensagem não retornada pela prefeitura</Mensagem><Correcao>Verificar Log do integrador para identificar erro.</Correcao></MensagemRetorno>";

            return mensret;
        }

        private string MontaMensagemRetorno(string resp)
        {
            string situacao = "";
            // Same lookup, but the Situacao found in the reply is discarded.
            return MontaMensagemRetorno(resp, ref situacao);
        }

        // =====================================================================
        // Métodos estáticos auxiliares
        // =====================================================================

        /// <summary>
        /// Determina se deve reter PIS/COFINS.
        /// Não retém quando tpRetPisCofins está vazio ou é 2; nos demais casos retém se o tomador for Pessoa Jurídica.
        /// </summary>
        private static bool DeveReterPisCofins(nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoOrig)
        {
            // An empty value or "2" returns false. Any other value, valid or not, leads to the
            // tomador check, which overwrites the flag set for "1" and "3". A document longer than
            // 11 characters, such as a 14-digit CNPJ, gives true; an 11-digit CPF or a missing
            // document gives false. Length counts characters, so a formatted CPF like
            // "123.456.789-09" also counts as longer.
            if (string.IsNullOrEmpty(declaracaoOrig.Servico.tpRetPisCofins))
                return false;

            // tpRetPisCofins = 2 (Operação não retida) → nunca reter
            if (declaracaoOrig.Servico.tpRetPisCofins.Equals("2"))
                return false;

            bool retpiscofins = false;

            if (declaracaoOrig.Servico.tpRetPisCofins.Equals("1") ||
                declaracaoOrig.Servico.tpRetPisCofins.Equals("3"))
            {
                Log.WriteLine("tpRetPisCofins: " + declaracaoOrig.Servico.tpRetPisCofins);
                retpiscofins = true;
            }

            // Verifica se o tomador é Pessoa Jurídica
            var tomador = declaracaoOrig.Tomador;
            if (tomador == null)
            {
                Log.WriteLine("Tomador nulo — não retém PIS/COFINS");
                return false;
            }

            if (tomador.IdentificacaoTomador != null &&
                tomador.IdentificacaoTomador.CpfCnpj != null &&
                tomador.IdentificacaoTomador.CpfCnpj.Item != null &&
                tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11)
            {
                Log.WriteLine("Tomador é Pessoa Jurídica — retém PIS/COFINS");
                retpiscofins = true;
            }
            else
            {
                Log.WriteLine("Tomador é Pessoa Física — não retém PIS/COFINS");
                retpiscofins = false;
            }

            return retpiscofins;
        }

        public static bool ValidaCampotpRetPisCofins(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, ref string resposta)
        {
            // Only the first RPS is checked. Null or empty fails, but a value of spaces passes;
            // MontaTribFed later trims it to "" and RetornaTpRetPisCofins turns that into "2".
            if (string.IsNullOrEmpty(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.tpRetPisCofins))
            {
                resposta = RetornoErrotpRetPisCofins();
                return false;
            }
            return true;
        }

        public static string RetornoErrotpRetPisCofins()
        {
            // Fixed error document without an XML declaration, split by newlines; it is returned
            // before any conversion or transmission.
            return "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                   "<ListaMensagemRetorno>\n" +
                   "<MensagemRetorno>\n" +
                   "<Codigo>E99</Codigo>\n" +
                   "<Mensagem>O campo obrigatório [ tpRetPisCofins ] não foi informado no XML enviado pelo BeltaroDMS ou está vazio!</Mensagem>\n" +
                   "<Correcao>Verifique os dados de envio, realize acerto ou atualização no BeltaroDMS para que seja enviado o campo obrigatório [ tpRetPisCofins ]</Correcao>\n" +
                   "</MensagemRetorno>\n" +
                   "</ListaMensagemRetorno>\n" +
                   "</EnviarLoteRpsResposta>";
        }

        private string ObterInnerText(XmlDocument xdoc, string tagName)
        {
            // Returns the text of the first element with that local name in any namespace, or ""
            // when there is none, so callers can test with IsNullOrEmpty.
            XmlNodeList nodes = xdoc.GetElementsByTagName(tagName, "*");
            return nodes != null && nodes.Count > 0 ? nodes[0].InnerText : "";
        }

        public static string RetornaTpRetPisCofins(string tpRetPisCofins)
        {
            // Codes "0" to "3" pass through unchanged; empty or any other code becomes "2", so "7"
            // gives "2". MontaTribFed trims the value before calling.
            if (string.IsNullOrEmpty(tpRetPisCofins))
                return "2";
            switch (tpRetPisCofins)
            {
                case "0": return "0";
                case "1": return "1";
                case "2": return "2";
                case "3": return "3";
                default:  return "2";
            }
        }

        /// <summary>
        /// Calcula o valor de retenção federal conforme tpRetPisCofins.
        /// Quando tpRetPisCofins é 0 ou 2 o valor é zero.
        /// </summary>
        private static decimal CalculavRetCsll(nfsetipos.tcDadosServico Servico)
        {
            // For example, code "4" with Pis 6.50 and Cofins 30.00 gives 36.50, and "1" or "3" add
            // CSLL, PIS and COFINS. A code outside "0"–"9", such as "10", gives 0. Amounts come
            // from the main Servico, not from the complements.
            decimal vretcsll = 0;

            if (string.IsNullOrEmpty(Servico.tpRetPisCofins))
            {
                Log.WriteLine("Servico.tpRetPisCofins não preenchido ou não enviado...... ");
                return vretcsll;
            }

            if (Servico.tpRetPisCofins.Equals("0")) vretcsll = 0;
            if (Servico.tpRetPisCofins.Equals("2")) vretcsll = 0;
            if (Servico.tpRetPisCofins.Equals("1") || Servico.tpRetPisCofins.Equals("3"))
                vretcsll = Servico.Valores.ValorCsll + Servico.Valores.ValorPis + Servico.Valores.ValorCofins;
            if (Servico.tpRetPisCofins.Equals("4"))
                vretcsll = Servico.Valores.ValorPis + Servico.Valores.ValorCofins;
            if (Servico.tpRetPisCofins.Equals("5"))
                vretcsll = Servico.Valores.ValorPis;
            if (Servico.tpRetPisCofins.Equals("6"))
                vretcsll = Servico.Valores.ValorCofins;
            if (Servico.tpRetPisCofins.Equals("7"))
                vretcsll = Servico.Valores.ValorCsll + Servico.Valores.ValorCofins;
            if (Servico.tpRetPisCofins.Equals("8"))
                vretcsll = Servico.Valores.ValorCsll;
            if (Servico.tpRetPisCofins.Equals("9"))
                vretcsll = Servico.Valores.ValorCsll + Servico.Valores.ValorPis;

            return vretcsll;
        }

        /// <summary>
        /// Monta os tributos federais: grupo piscofins somado dos complementos de serviço
        /// e retenções de CP, IRRF e CSLL.
        /// </summary>
        private static nfse_sydavia_rtc.TCTribFederal MontaTribFed(
            nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoOrig,
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            var tribFed = new nfse_sydavia_rtc.TCTribFederal();
            var servicoOrig  = declaracaoOrig.Servico;
            var valoresOrig  = servicoOrig.Valores;

            decimal pis = 0, cof = 0, bcpis = 0;
            // PIS, COFINS and the PIS base are summed over all ComplementoServicos; two entries
            // with Pis 3.25 and 1.75 give vPis "5.00". At least one entry is required, because
            // index 0 is read below.
            for (int i = 0; i < envio.ComplementoServicos.Length; i++)
            {
                pis  += envio.ComplementoServicos[i].Servico.Valores.ValorPis;
                cof  += envio.ComplementoServicos[i].Servico.Valores.ValorCofins;
                bcpis+= envio.ComplementoServicos[i].Servico.Valores.BasePis;
            }

            // CST and both rates come from the first complement only; an empty CST becomes "01".
            string    cst  = envio.ComplementoServicos[0].Servico.Valores.CSTPisCofins;
            decimal   aliqP = envio.ComplementoServicos[0].Servico.Valores.AliquotaPis;
            decimal   aliqC = envio.ComplementoServicos[0].Servico.Valores.AliquotaCofins;

            tribFed.piscofins                      = new nfse_sydavia_rtc.TCTribOutrosPisCofins();
            tribFed.piscofins.CST                  = string.IsNullOrEmpty(cst) ? "01" : cst;
            tribFed.piscofins.tpRetPisCofins       = RetornaTpRetPisCofins(servicoOrig.tpRetPisCofins.Trim());
            // F2 with the invariant culture always uses a dot and two decimals, so 7.6m becomes
            // "7.60".
            tribFed.piscofins.vBCPisCofins         = bcpis.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            tribFed.piscofins.pAliqPis             = aliqP.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            tribFed.piscofins.vPis                 = pis.ToString("F2",   System.Globalization.CultureInfo.InvariantCulture);
            tribFed.piscofins.pAliqCofins          = aliqC.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            tribFed.piscofins.vCofins              = cof.ToString("F2",   System.Globalization.CultureInfo.InvariantCulture);

            // vRetCP e vRetIRRF só são enviados quando maiores que zero
            if (valoresOrig.ValorInssSpecified && valoresOrig.ValorInss > 0)
                tribFed.vRetCP = valoresOrig.ValorInss.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (valoresOrig.ValorIrSpecified && valoresOrig.ValorIr > 0)
                tribFed.vRetIRRF = valoresOrig.ValorIr.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

            // vRetCSLL is always set, even to "0.00", and the send path later strips that exact
            // zero element. It holds the combined amount from CalculavRetCsll, which can include
            // PIS and COFINS.
            tribFed.vRetCSLL = CalculavRetCsll(servicoOrig).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

            // For "1" or "3", CST and tpRetPisCofins are kept while the rates, amounts and base
            // become zero. vRetCSLL above already includes PIS and COFINS for these codes.
            if (declaracaoOrig.Servico.tpRetPisCofins != null &&
                (declaracaoOrig.Servico.tpRetPisCofins.Equals("1") || declaracaoOrig.Servico.tpRetPisCofins.Equals("3")))
            {
                // Zera alíquotas, valores e base quando retido
                tribFed.piscofins.pAliqPis    = "0.00";
                tribFed.piscofins.pAliqCofins = "0.00";
                tribFed.piscofins.vCofins     = "0.00";
                tribFed.piscofins.vPis        = "0.00";
                tribFed.piscofins.vBCPisCofins = "0.00";
            }

            // Omite o grupo piscofins quando configurado e a operação não é retida
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(declaracaoOrig.Prestador.CpfCnpj.Item, "NaoEnviarGrupoPisCofins").Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                // The code is compared untrimmed here, so only an exact "0" or "2" drops the
                // group, and only when NaoEnviarGrupoPisCofins is "sim" in any case.
                if (servicoOrig.tpRetPisCofins.Equals("0") || servicoOrig.tpRetPisCofins.Equals("2"))
                    tribFed.piscofins = null;
            }

            return tribFed;
        }

        public static string MontaSoapEnvioDPS(string xmlEnvio)
        {
            // Binds nfse to the service-specific namespace, nfse1 to NAMESPACE and xd to XML-DSig.
            // Both the nfse:RecepcionarDpsEnvio wrapper and the nfse:DPS root therefore resolve to
            // the service namespace, while infDPS declares NAMESPACE as its default.
            return "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                   "xmlns:nfse=\"http://www.sydavia.com.br/nfse-nacional\" " +
                   "xmlns:nfse1=\"" + NAMESPACE + "\" " +
                   "xmlns:xd=\"http://www.w3.org/2000/09/xmldsig#\"> " +
                   "<soapenv:Header/>   <soapenv:Body>    <nfse:RecepcionarDpsEnvio>" +
                   xmlEnvio +
                   "    </nfse:RecepcionarDpsEnvio>  </soapenv:Body></soapenv:Envelope>";
        }

        public static string MontaSoapEnvioDPSV101(string xmlEnvio)
        {
            // Identical to MontaSoapEnvioDPS except that nfse is bound to NAMESPACE, so the
            // wrapper and the nfse:DPS root both resolve to the DPS schema namespace.
            return "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                   "xmlns:nfse=\"" + NAMESPACE + "\" " +  // v1.01 usa namespace oficial
                   "xmlns:nfse1=\"" + NAMESPACE + "\" " +
                   "xmlns:xd=\"http://www.w3.org/2000/09/xmldsig#\"> " +
                   "<soapenv:Header/>   <soapenv:Body>    <nfse:RecepcionarDpsEnvio>" +
                   xmlEnvio +
                   "    </nfse:RecepcionarDpsEnvio>  </soapenv:Body></soapenv:Envelope>";
        }

        /// <summary>
        /// Extrai a lista de erros da resposta a partir dos nós Codigo e seus irmãos Mensagem e Correcao.
        /// </summary>
        public static List<ErroNfse> RetornaListaErros(XmlDocument xdocResp)
        {
            // Adds one entry per Codigo element in any namespace and reads the values from that
            // element's parent. Two Codigo elements under one parent therefore yield two identical
            // entries, and missing siblings give null.
            var erros      = new List<ErroNfse>();
            XmlNodeList listaCodigo = xdocResp.GetElementsByTagName("Codigo", "*");

            foreach (XmlNode codigoNode in listaCodigo)
            {
                var parent = codigoNode.ParentNode;
                ErroNfse erro = new ErroNfse
                {
                    Codigo   = GetFilhoTexto(parent, "Codigo"),
                    Mensagem = GetFilhoTexto(parent, "Mensagem"),
                    Correcao = GetFilhoTexto(parent, "Correcao")
                };
                erros.Add(erro);
            }

            return erros;
        }

        private static string GetFilhoTexto(XmlNode parent, string localName)
        {
            // Local names are compared case-insensitively and the first match wins, so "mensagem"
            // and "Mensagem" are both found. The result is null when no child matches, and
            // RetornaListaErros passes that null on for the caller's defaults.
            foreach (XmlNode filho in parent.ChildNodes)
                if (string.Equals(filho.LocalName, localName, StringComparison.OrdinalIgnoreCase))
                    return filho.InnerText;
            return null;
        }

        /// <summary>Mapeamento de municípios que não disponibilizam cancelamento via webservice</summary>
        private readonly Dictionary<string, string> municipiosSemCancelamento = new Dictionary<string, string>
        {
            { "3110608", "Cambui - MG" },
            { "5101407", "Ji-Parana - RO" }
        };
    }
}
