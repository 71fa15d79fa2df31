/*
 * Tests the generated SOAP client FI_TFD against a local HTTP service on a loopback port, started
 * anew for each test. xUnit builds a new FI_TFDTests for every test, so each test starts with the
 * same account state: user "demo", its password, 5 credits and no stored stamps. Dispose closes
 * the listener again. Every reply is a string array holding a status code ("0" on success), a
 * message and then the data. The helpers Timbrar and Cancelar make the calls that most tests need
 * before they query the stored record.
 */
namespace TimbradoDisponible.Tests {
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using System.Xml;
    using TimbradoDisponible.com.calreto.www;
    using TimbradoDisponible.Stubs;
    using Xunit;
    
    
    public class FI_TFDTests : IDisposable {
        
        private const string Usuario = "demo";
        
        private const string Password = "demo123";
        
        private const string RFCEmisor = "EKU9003173C9";
        
        /// <summary>
        /// A minimal version 4 Comprobante whose Emisor Rfc equals RFCEmisor, so its stamps can be
        /// found later by that RFC. Its Sello attribute is the value the tests expect back as
        /// SelloCFD.
        /// </summary>
        private const string CFDI = "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\" Sello=\"U2VsbG8=\" SubTotal=\"100.00\" Total=\"116.00\">"
            + "<cfdi:Emisor Rfc=\"EKU9003173C9\" RegimenFiscal=\"601\" /><cfdi:Receptor Rfc=\"XAXX010101000\" UsoCFDI=\"S01\" /></cfdi:Comprobante>";
        
        private readonly ServicioFI_TFD servicio;
        
        private readonly FI_TFD cliente;
        
        /// <summary>
        /// The prefix ends in "/WS-FI/" and the client URL adds "FI_TFD.asmx" to it, so every
        /// request falls under the prefix that HttpListener registered.
        /// </summary>
        public FI_TFDTests() {
            string prefijo = "http://localhost:" + PuertoLibre() + "/WS-FI/";
            this.servicio = new ServicioFI_TFD(prefijo, Usuario, Password, 5);
            this.servicio.Iniciar();
            this.cliente = new FI_TFD { Url = prefijo + "FI_TFD.asmx" };
        }
        
        public void Dispose() {
            this.servicio.Detener();
        }
        
        /// <summary>
        /// Binding to port 0 lets the operating system choose a free loopback port. It is released
        /// at once so that HttpListener can take it.
        /// </summary>
        private static int PuertoLibre() {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            return puerto;
        }
        
        /// <summary>
        /// Goes through TimbrarCFD, which stores the stamp and spends a credit, so each call uses
        /// one of the 5 credits. Index 2 of the reply is the UUID and index 3 is the stamped XML.
        /// </summary>
        private string[] Timbrar(string referencia) {
            string[] respuesta = this.cliente.TimbrarCFD(Usuario, Password, CFDI, referencia);
            Assert.Equal("0", respuesta[0]);
            return respuesta;
        }
        
        /// <summary>
        /// The service only checks that certificado.pfx, read from the test output folder, loads
        /// with the given password. Sending the real UUID and then "NO-EXISTE" gives one result
        /// line per UUID in that order.
        /// </summary>
        private string[] Cancelar(string uuid) {
            string pfx = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado.pfx")));
            return this.cliente.CancelarCFDI(Usuario, Password, RFCEmisor, new string[] { uuid, "NO-EXISTE" }, pfx, "12345678a");
        }
        
        [Fact]
        public void TimbrarCFDIPrueba_agrega_el_timbre_sin_guardar_ni_gastar_creditos() {
            // The test variant stamps the XML but stores nothing. Credits therefore stay at "5",
            // and a later state query for the same UUID returns code 130 (not found).
            string[] respuesta = this.cliente.TimbrarCFDIPrueba(Usuario, Password, CFDI);
            XmlDocument timbrado = new XmlDocument();
            timbrado.LoadXml(respuesta[3]);
            XmlElement timbre = (XmlElement)timbrado.GetElementsByTagName("TimbreFiscalDigital", "http://www.sat.gob.mx/TimbreFiscalDigital")[0];
            Assert.Equal(respuesta[2], timbre.GetAttribute("UUID"));
            Assert.Equal("U2VsbG8=", timbre.GetAttribute("SelloCFD"));
            Assert.Equal("5", this.cliente.ConsultarCreditos(Usuario, Password)[2]);
            Assert.Equal("130", this.cliente.ConsultarEstadoComprobante(Usuario, Password, respuesta[2])[0]);
        }
        
        [Fact]
        public void TimbrarCFD_gasta_un_credito() {
            // 5 credits minus one stored stamp leaves "4".
            Assert.Contains("TimbreFiscalDigital", this.Timbrar("F-1")[3]);
            Assert.Equal("4", this.cliente.ConsultarCreditos(Usuario, Password)[2]);
        }
        
        [Fact]
        public void CancelarCFDI_cancela_los_UUID_del_emisor() {
            string uuid = this.Timbrar("F-1")[2];
            // Skip(2) drops the code and the message, which leaves only the "uuid|result" lines.
            Assert.Equal(new string[] { uuid + "|Cancelado", "NO-EXISTE|No encontrado" }, this.Cancelar(uuid).Skip(2));
            Assert.Equal("Cancelado", this.cliente.ConsultarEstadoComprobante(Usuario, Password, uuid)[2]);
        }
        
        [Fact]
        public void ConfirmarRecepcion_marca_el_UUID_como_recibido() {
            string uuid = this.Timbrar("F-1")[2];
            // The acuse de envío reports Recibido="false" until ConfirmarRecepcion sets the flag
            // on the stored record.
            Assert.Equal("0", this.cliente.ConfirmarRecepcion(Usuario, Password, uuid)[0]);
            Assert.Contains("Recibido=\"true\"", this.cliente.ObtenerAcuseEnvio(Usuario, Password, uuid, RFCEmisor)[2]);
        }
        
        [Fact]
        public void ObtenerXML_devuelve_el_XML_timbrado() {
            string[] timbrado = this.Timbrar("F-1");
            Assert.Equal(timbrado[3], this.cliente.ObtenerXML(Usuario, Password, timbrado[2], RFCEmisor)[2]);
        }
        
        [Fact]
        public void ObtenerAcuseEnvio_devuelve_el_acuse_del_UUID() {
            string uuid = this.Timbrar("F-1")[2];
            Assert.Contains("UUID=\"" + uuid + "\" RfcEmisor=\"" + RFCEmisor + "\"", this.cliente.ObtenerAcuseEnvio(Usuario, Password, uuid, RFCEmisor)[2]);
        }
        
        [Fact]
        public void ObtenerAcuseCancelacion_devuelve_el_acuse_que_hizo_la_cancelacion() {
            string uuid = this.Timbrar("F-1")[2];
            // Before any cancellation the record has no cancellation acuse, so the call returns
            // 150. The same call after Cancelar returns the acuse that Cancelar created.
            Assert.Equal("150", this.cliente.ObtenerAcuseCancelacion(Usuario, Password, uuid, RFCEmisor)[0]);
            this.Cancelar(uuid);
            Assert.Contains("<AcuseCancelacion UUID=\"" + uuid + "\"", this.cliente.ObtenerAcuseCancelacion(Usuario, Password, uuid, RFCEmisor)[2]);
        }
        
        [Fact]
        public void CambiarPassword_deja_entrar_solo_con_el_nuevo() {
            // After the change the old password gets code 100 on every operation, because
            // authentication compares against the new value.
            Assert.Equal("0", this.cliente.CambiarPassword(Usuario, Password, "nuevo456")[0]);
            Assert.Equal("100", this.cliente.ConsultarCreditos(Usuario, Password)[0]);
            Assert.Equal("0", this.cliente.ConsultarCreditos(Usuario, "nuevo456")[0]);
        }
        
        [Fact]
        public void ConsultarComplementoTimbre_devuelve_solo_el_TimbreFiscalDigital() {
            string uuid = this.Timbrar("F-1")[2];
            // Only the tfd:TimbreFiscalDigital element comes back, not the whole comprobante.
            Assert.StartsWith("<tfd:TimbreFiscalDigital", this.cliente.ConsultarComplementoTimbre(Usuario, Password, uuid)[2]);
        }
        
        [Fact]
        public void ConsultarTimbrePorReferencia_encuentra_el_UUID() {
            // Two stamps with different references. The lookup has to return the F-2 UUID, not
            // simply the first record it stored.
            this.Timbrar("F-1");
            string uuid = this.Timbrar("F-2")[2];
            Assert.Equal(uuid, this.cliente.ConsultarTimbrePorReferencia(Usuario, Password, RFCEmisor, "F-2")[2]);
        }
        
        [Fact]
        public void ConsultarEstadoComprobante_de_un_timbre_nuevo_es_Vigente() {
            string uuid = this.Timbrar("F-1")[2];
            Assert.Equal("Vigente", this.cliente.ConsultarEstadoComprobante(Usuario, Password, uuid)[2]);
        }
        
        [Fact]
        public void ConsultarCreditos_devuelve_los_creditos_de_la_cuenta() {
            Assert.Equal(new string[] { "0", "Créditos disponibles", "5" }, this.cliente.ConsultarCreditos(Usuario, Password));
        }
        
        [Fact]
        public void TimbrarCFDAsync_entrega_la_respuesta_en_TimbrarCFDCompleted() {
            string[] resultado = null;
            ManualResetEvent listo = new ManualResetEvent(false);
            // The Completed handler runs on another thread, and the event lets the test wait up to
            // 10 seconds for it. ObtenerXML then shows that the asynchronous stamp was stored.
            this.cliente.TimbrarCFDCompleted += (sender, e) => { resultado = e.Result; listo.Set(); };
            this.cliente.TimbrarCFDAsync(Usuario, Password, CFDI, "F-1");
            Assert.True(listo.WaitOne(10000));
            Assert.Equal("0", resultado[0]);
            Assert.Equal(resultado[3], this.cliente.ObtenerXML(Usuario, Password, resultado[2], RFCEmisor)[2]);
        }
        
        [Fact]
        public void Result_de_una_llamada_asincrona_fallida_lanza_el_error() {
            ConsultarCreditosCompletedEventArgs argumentos = null;
            ManualResetEvent listo = new ManualResetEvent(false);
            // The port was just freed and nothing listens on it, so the request fails with a
            // WebException. Reading Result then rethrows that error wrapped in a
            // TargetInvocationException, as AsyncCompletedEventArgs does.
            this.cliente.Url = "http://localhost:" + PuertoLibre() + "/WS-FI/FI_TFD.asmx";
            this.cliente.ConsultarCreditosCompleted += (sender, e) => { argumentos = e; listo.Set(); };
            this.cliente.ConsultarCreditosAsync(Usuario, Password);
            Assert.True(listo.WaitOne(10000));
            Assert.IsType<WebException>(argumentos.Error);
            Assert.Throws<TargetInvocationException>(() => argumentos.Result);
        }
        
        [Fact]
        public void Un_programa_toma_la_direccion_del_servicio_de_su_AppConfig() {
            // Uses the fixed port 8085 because Ejemplo.exe receives only the user, the password
            // and the invoice path, with no service URL.
            ServicioFI_TFD servicio = new ServicioFI_TFD("http://localhost:8085/WS-FI/", Usuario, Password, 5);
            servicio.Iniciar();
            string factura = Path.GetTempFileName();
            File.WriteAllText(factura, CFDI);
            AppDomain ejemplo = AppDomain.CreateDomain("Ejemplo");
            try {
                // Runs the program in its own AppDomain. Credits dropping from 5 to "4" show that
                // it stamped the file once through this service.
                ejemplo.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ejemplo.exe"), new string[] { Usuario, Password, factura });
                this.cliente.Url = "http://localhost:8085/WS-FI/FI_TFD.asmx";
                Assert.Equal("4", this.cliente.ConsultarCreditos(Usuario, Password)[2]);
            }
            finally {
                // Runs even when an assertion fails, so the AppDomain is unloaded, port 8085 is
                // freed and the temporary invoice is deleted.
                AppDomain.Unload(ejemplo);
                servicio.Detener();
                File.Delete(factura);
            }
        }
    }
}
