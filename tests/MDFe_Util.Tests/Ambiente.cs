using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace MDFe_Util.Tests
{
    // Certificado descartável no repositório pessoal (openssl + certmgr do Mono) e o substituto da SEFAZ em 127.0.0.1
    public class Ambiente : IDisposable
    {
        /// <summary>
        /// Holds the copy read back from the store, not the file, so HasPrivateKey reports what the
        /// store actually kept; the tests find it again by its Subject or SerialNumber.
        /// </summary>
        public X509Certificate2 Certificado;

        public Ambiente()
        {
            // The GUID folder name also goes into the CN below, so each run's subject is unique in
            // the store and lookups by Subject hit only this certificate.
            string pasta = Path.Combine(Path.GetTempPath(), "mdfe_util_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            // O Mono perde a chave privada de algumas chaves (vista com o coeficiente CRT um byte mais curto): gera outra até a ter
            for (int tentativa = 0; Certificado == null || !Certificado.HasPrivateKey; tentativa++)
            {
                // Checked before generating, so at most ten certificates are made; if the tenth
                // still lacks a key, the next pass throws instead of looping forever.
                if (tentativa == 10)
                {
                    throw new Exception("O certificado de teste ficou sem chave privada no repositório");
                }
                Executar(pasta, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj \"/O=MDFe_Util Testes/CN=TESTE " + Path.GetFileName(pasta) + "\"");
                // The export password must match the "-p teste" given to certmgr when importing
                // the key below.
                Executar(pasta, "openssl", "pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass:teste -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                Executar(pasta, "openssl", "x509 -in c.pem -outform DER -out c.cer");
                Executar(pasta, "certmgr", "-importKey -c -p teste My c.pfx");
                Executar(pasta, "certmgr", "-add -c My c.cer");
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // Finds the new certificate by the thumbprint of the c.cer just written, so copies
                // left by earlier attempts or runs are never picked up.
                Certificado = store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(Path.Combine(pasta, "c.cer")).Thumbprint, false)[0];
                if (!Certificado.HasPrivateKey)
                {
                    // Removes a keyless copy so no failed attempt stays in the store; the loop
                    // condition then sends it round again.
                    store.Remove(Certificado);
                }
                store.Close();
            }
            // The folder, with the unencrypted k.pem, goes once the store holds the certificate;
            // later code never reads these files.
            Directory.Delete(pasta, true);

            // IsBackground lets the test process exit while Main is still serving; Main gets the
            // base URL to listen on.
            new Thread(() => SefazMDFe.Program.Main(new[] { "http://127.0.0.1:18095/" })) { IsBackground = true }.Start();
            // Retries every 100 ms and rethrows the last SocketException on attempt 50, so the
            // server gets about five seconds to start.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 18095).Close();
                    break;
                }
                catch (SocketException)
                {
                    if (i == 50)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Both streams are read to the end before WaitForExit, and stdout comes first in the
        /// result. A nonzero exit code throws with the full command line and its output, so a
        /// failing openssl, certmgr or Exemplo.exe shows why.
        /// </summary>
        public static string Executar(string pasta, string programa, string argumentos)
        {
            ProcessStartInfo info = new ProcessStartInfo(programa, argumentos) { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                string saida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new Exception(programa + " " + argumentos + ": " + saida);
                }
                return saida;
            }
        }

        public void Dispose()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Only the keyed copy can remain at this point, because keyless ones were removed
            // inside the constructor's loop.
            store.Remove(Certificado);
            store.Close();
        }
    }
}
