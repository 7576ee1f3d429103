// Exemplo de host: faz a parte de um programa COM, cria o MDFe_Util, chama Inicializar e depois o método pelo nome.
// Uso: Exemplo <ambiente> <nome do certificado> <UF> <cUF> <método> [arquivo XML | serial | nome] [elemento a assinar]
using System;
using System.IO;
using System.Reflection;

namespace Exemplo
{
    class Program
    {
        /// <summary>
        /// Typed as object so that every member is reached by name through reflection. It is built
        /// once, before Main runs, and both Chamar and Campo use it.
        /// </summary>
        static object mdfe = new MDFe_Util.MDFe_Util();

        /// <summary>
        /// Binds by name and by the runtime types of the array's elements, so their count and types
        /// must fit a public method. InvokeMember copies the values of ref and out parameters back
        /// into the same array, and the cases below read their results from it.
        /// </summary>
        static object Chamar(string metodo, object[] parametros)
        {
            return mdfe.GetType().InvokeMember(metodo, BindingFlags.InvokeMethod, null, mdfe, parametros);
        }

        /// <summary>
        /// Reads a public instance field by name. A name that has no such field throws.
        /// </summary>
        static object Campo(string nome)
        {
            return mdfe.GetType().InvokeMember(nome, BindingFlags.GetField, null, mdfe, null);
        }

        static int Main(string[] args)
        {
            // Needs at least five arguments, or indexing throws before anything is called; args[3]
            // goes only to Inicializar.
            string ambiente = args[0], certificado = args[1], uf = args[2], metodo = args[4];
            // Runs before every method, including Versao, and its result is never checked.
            Chamar("Inicializar", new object[] { ambiente, certificado, uf, "3.00", "", args[3], true });

            object[] p;
            switch (metodo)
            {
                case "Versao":
                    Console.WriteLine(Chamar(metodo, new object[0]));
                    return 0;

                case "Assinar":
                    // Slots 3 and 4 start empty and are read back after the call. Slot 4 decides
                    // the exit code: 0 only for exactly "OK", 1 for any other text.
                    p = new object[] { File.ReadAllText(args[5]), args[6], certificado, "", "" };
                    Chamar(metodo, p);
                    Console.Error.WriteLine(p[4]);
                    Console.WriteLine(p[3]);
                    return p[4].Equals("OK") ? 0 : 1;

                case "PegaNomeCertificado":
                    p = new object[] { "", "" };
                    // The cast assumes an int return, which becomes the exit code; slots 1 and 0
                    // are printed in that order.
                    int codigo = (int)Chamar(metodo, p);
                    Console.WriteLine(p[1]);
                    Console.WriteLine(p[0]);
                    return codigo;

                case "SelecionarCertificado":
                case "SetarCertificado":
                case "SetarCertificadoNome":
                case "SelCert":
                case "PegaDataCertificado":
                    // A sixth argument, when present, is passed as the only parameter; otherwise
                    // the call has none, and binding fails if no overload takes that count.
                    Chamar(metodo, args.Length > 5 ? new object[] { args[5] } : new object[0]);
                    foreach (string campo in new[] { "retorno", "certificado_nome", "certificado_serial", "certificado_validade_inicial", "certificado_validade_final" })
                    {
                        Console.WriteLine(campo + ": " + Campo(campo));
                    }
                    return 0;

                default:
                    // int.Parse needs a numeric environment such as "2"; args[5] must name a
                    // readable file, and slots 4 and 5 are read back after the call.
                    p = new object[] { uf, int.Parse(ambiente), certificado, File.ReadAllText(args[5]), "", "", "", false };
                    int retorno = (int)Chamar(metodo, p);
                    Console.WriteLine(retorno);
                    Console.WriteLine(p[5]);
                    Console.WriteLine(p[4]);
                    return retorno;
            }
        }
    }
}
