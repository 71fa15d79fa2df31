/*
 * Calls the FI_TFD service twice with command-line credentials, first ConsultarCreditos and then
 * TimbrarCFD with a file's text and name, printing each returned string array.
 */
namespace Ejemplo {
    using System;
    using System.IO;
    using TimbradoDisponible.com.calreto.www;
    
    
    public class Program {
        
        public static void Main(string[] args) {
            // Needs at least three arguments; fewer throws IndexOutOfRangeException before any
            // service call.
            string usuario = args[0];
            string password = args[1];
            string archivo = args[2];
            FI_TFD servicio = new FI_TFD();
            Imprimir("ConsultarCreditos", servicio.ConsultarCreditos(usuario, password));
            // Only the file name is sent, so "dir/a.xml" becomes "a.xml".
            Imprimir("TimbrarCFD", servicio.TimbrarCFD(usuario, password, File.ReadAllText(archivo), Path.GetFileName(archivo)));
        }
        
        private static void Imprimir(string operacion, string[] respuesta) {
            Console.WriteLine(operacion + ":");
            foreach (string s in respuesta) {
                Console.WriteLine("  " + s);
            }
        }
    }
}
