// Stand-in del servicio FI_TFD de calreto (https://www.calreto.com/WS-FI), que no se alcanza desde aquí.
// Sirve las 12 operaciones en SOAP 1.1 con HttpListener en localhost, para una cuenta, con su estado en memoria.
// Cada respuesta es un string[]: [0] el código ("0" si salió bien), [1] el mensaje, después los datos.
namespace TimbradoDisponible.Stubs {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Xml;
    
    
    public class ServicioFI_TFD {
        
        private const string NamespaceWS = "https://www.calreto.com/WS-FI";
        
        private const string NamespaceSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        
        private const string NamespaceTFD = "http://www.sat.gob.mx/TimbreFiscalDigital";
        
        private class Registro {
            public string UUID, RFCEmisor, Referencia, XML, Timbre, FechaTimbrado, AcuseCancelacion;
            public string Estado = "Vigente";
            public bool Recibido;
        }
        
        private readonly HttpListener listener = new HttpListener();
        
        private readonly Dictionary<string, Registro> registros = new Dictionary<string, Registro>();
        
        private readonly string usuario;
        
        private string password;
        
        private int creditos;
        
        public ServicioFI_TFD(string prefijo, string usuario, string password, int creditos) {
            this.listener.Prefixes.Add(prefijo);
            this.usuario = usuario;
            this.password = password;
            this.creditos = creditos;
        }
        
        public static void Main(string[] args) {
            ServicioFI_TFD servicio = new ServicioFI_TFD(args[0], args[1], args[2], int.Parse(args[3]));
            servicio.Iniciar();
            Console.WriteLine("Servicio FI_TFD (stand-in) en " + args[0] + "; Ctrl+C para terminar.");
            Thread.Sleep(Timeout.Infinite);
        }
        
        public void Iniciar() {
            this.listener.Start();
            new Thread(this.Servir) { IsBackground = true }.Start();
        }
        
        public void Detener() {
            this.listener.Close();
        }
        
        private void Servir() {
            while (true) {
                HttpListenerContext contexto;
                try {
                    contexto = this.listener.GetContext();
                }
                catch (Exception) {
                    return;
                }
                XmlDocument peticion = new XmlDocument();
                peticion.Load(contexto.Request.InputStream);
                XmlElement operacion = (XmlElement)peticion.GetElementsByTagName("Body", NamespaceSoap)[0].FirstChild;
                Dictionary<string, XmlElement> parametros = operacion.ChildNodes.OfType<XmlElement>().ToDictionary(e => e.LocalName, StringComparer.OrdinalIgnoreCase);
                Func<string, string> p = nombre => parametros.ContainsKey(nombre) ? parametros[nombre].InnerText : null;
                this.Responder(contexto.Response, operacion.LocalName, this.Atender(operacion.LocalName, p, parametros));
            }
        }
        
        private string[] Atender(string operacion, Func<string, string> p, Dictionary<string, XmlElement> parametros) {
            string clave = (operacion == "CambiarPassword") ? p("passwordActual") : p("password");
            if (p("usuario") != this.usuario || clave != this.password) {
                return new string[] { "100", "Usuario o password incorrectos" };
            }
            Registro registro;
            this.registros.TryGetValue(p("UUID") ?? "", out registro);
            if (registro != null && p("RFCEmisor") != null && p("RFCEmisor") != registro.RFCEmisor) {
                registro = null;
            }
            switch (operacion) {
                case "TimbrarCFDIPrueba":
                    return this.Timbrar(p("cadenaXML"), null, false);
                case "TimbrarCFD":
                    return this.Timbrar(p("cadenaXML"), p("referencia"), true);
                case "CancelarCFDI":
                    return this.Cancelar(p("RFCEmisor"), parametros["listaCFDI"].ChildNodes.OfType<XmlElement>().Select(e => e.InnerText), p("certificadoPKCS12_Base64"), p("passwordPKCS12"));
                case "CambiarPassword":
                    if (string.IsNullOrEmpty(p("passwordNuevo"))) {
                        return new string[] { "110", "El password nuevo no puede estar vacío" };
                    }
                    this.password = p("passwordNuevo");
                    return new string[] { "0", "Password cambiado" };
                case "ConsultarCreditos":
                    return new string[] { "0", "Créditos disponibles", this.creditos.ToString() };
                case "ConsultarTimbrePorReferencia":
                    registro = this.registros.Values.FirstOrDefault(r => r.RFCEmisor == p("RFCEmisor") && r.Referencia == p("Referencia"));
                    if (registro == null) {
                        return new string[] { "140", "No hay timbre con esa referencia" };
                    }
                    return new string[] { "0", "Timbre encontrado", registro.UUID, registro.XML };
            }
            if (registro == null) {
                return new string[] { "130", "UUID no encontrado" };
            }
            switch (operacion) {
                case "ConfirmarRecepcion":
                    registro.Recibido = true;
                    return new string[] { "0", "Recepción confirmada", registro.UUID };
                case "ObtenerXML":
                    return new string[] { "0", "XML del comprobante", registro.XML };
                case "ObtenerAcuseEnvio":
                    return new string[] { "0", "Acuse de envío", string.Format("<AcuseEnvio UUID=\"{0}\" RfcEmisor=\"{1}\" FechaTimbrado=\"{2}\" Recibido=\"{3}\" />", registro.UUID, registro.RFCEmisor, registro.FechaTimbrado, registro.Recibido ? "true" : "false") };
                case "ObtenerAcuseCancelacion":
                    if (registro.AcuseCancelacion == null) {
                        return new string[] { "150", "El CFDI no está cancelado" };
                    }
                    return new string[] { "0", "Acuse de cancelación", registro.AcuseCancelacion };
                case "ConsultarComplementoTimbre":
                    return new string[] { "0", "Complemento TimbreFiscalDigital", registro.Timbre };
                case "ConsultarEstadoComprobante":
                    return new string[] { "0", "Estado del comprobante", registro.Estado };
            }
            return new string[] { "190", "Operación desconocida: " + operacion };
        }
        
        private string[] Timbrar(string cadenaXML, string referencia, bool guardar) {
            XmlDocument cfdi = new XmlDocument();
            try {
                cfdi.LoadXml(cadenaXML ?? "");
            }
            catch (XmlException ex) {
                return new string[] { "120", "XML mal formado: " + ex.Message };
            }
            XmlElement comprobante = cfdi.DocumentElement;
            string ns = comprobante.NamespaceURI;
            XmlElement emisor = comprobante["Emisor", ns];
            if (comprobante.LocalName != "Comprobante" || (ns != "http://www.sat.gob.mx/cfd/3" && ns != "http://www.sat.gob.mx/cfd/4") || emisor == null || emisor.GetAttribute("Rfc") == "") {
                return new string[] { "121", "El XML no es un CFDI con Emisor/@Rfc" };
            }
            if (guardar && this.creditos == 0) {
                return new string[] { "122", "No quedan créditos de timbrado" };
            }
            XmlElement complemento = comprobante["Complemento", ns] ?? (XmlElement)comprobante.AppendChild(cfdi.CreateElement("cfdi", "Complemento", ns));
            // The TimbreFiscalDigital written by this stub carries only Version, UUID,
            // FechaTimbrado and SelloCFD. A version 1.1 timbre under the SAT schema also needs
            // RfcProvCertif, SelloSAT and NoCertificadoSAT, and this stub never writes them.
            XmlElement timbre = cfdi.CreateElement("tfd", "TimbreFiscalDigital", NamespaceTFD);
            Registro registro = new Registro { UUID = Guid.NewGuid().ToString().ToUpper(), RFCEmisor = emisor.GetAttribute("Rfc"), Referencia = referencia, FechaTimbrado = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") };
            timbre.SetAttribute("Version", "1.1");
            timbre.SetAttribute("UUID", registro.UUID);
            timbre.SetAttribute("FechaTimbrado", registro.FechaTimbrado);
            timbre.SetAttribute("SelloCFD", comprobante.GetAttribute("Sello"));
            complemento.AppendChild(timbre);
            registro.XML = cfdi.OuterXml;
            registro.Timbre = timbre.OuterXml;
            if (guardar) {
                this.creditos--;
                this.registros[registro.UUID] = registro;
            }
            return new string[] { "0", "Comprobante timbrado", registro.UUID, registro.XML };
        }
        
        private string[] Cancelar(string RFCEmisor, IEnumerable<string> listaCFDI, string certificadoPKCS12_Base64, string passwordPKCS12) {
            try {
                new X509Certificate2(Convert.FromBase64String(certificadoPKCS12_Base64 ?? ""), passwordPKCS12);
            }
            catch (Exception ex) {
                return new string[] { "160", "Certificado PKCS12 no válido: " + ex.Message };
            }
            List<string> respuesta = new List<string> { "0", "Solicitud de cancelación procesada" };
            foreach (string uuid in listaCFDI) {
                Registro registro;
                if (this.registros.TryGetValue(uuid, out registro) && registro.RFCEmisor == RFCEmisor) {
                    registro.Estado = "Cancelado";
                    registro.AcuseCancelacion = string.Format("<AcuseCancelacion UUID=\"{0}\" RfcEmisor=\"{1}\" Fecha=\"{2:yyyy-MM-ddTHH:mm:ss}\" />", uuid, RFCEmisor, DateTime.Now);
                    respuesta.Add(uuid + "|Cancelado");
                }
                else {
                    respuesta.Add(uuid + "|No encontrado");
                }
            }
            return respuesta.ToArray();
        }
        
        private void Responder(HttpListenerResponse respuesta, string operacion, string[] resultado) {
            respuesta.ContentType = "text/xml; charset=utf-8";
            using (XmlWriter xml = XmlWriter.Create(respuesta.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) })) {
                xml.WriteStartElement("soap", "Envelope", NamespaceSoap);
                xml.WriteStartElement("Body", NamespaceSoap);
                xml.WriteStartElement(operacion + "Response", NamespaceWS);
                xml.WriteStartElement(operacion + "Result", NamespaceWS);
                foreach (string s in resultado) {
                    xml.WriteElementString("string", NamespaceWS, s);
                }
                xml.WriteEndDocument();
            }
            respuesta.Close();
        }
    }
}
