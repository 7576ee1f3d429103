/*
 * Finds an X.509 certificate in the current user's personal store, choosing only among
 * certificates whose validity period contains the current local time. It searches by exact
 * Subject, by serial number, or through the Windows selection dialog. Each search reopens the
 * store through CertificadosValidos. A failure, including a cancelled dialog, throws an Exception
 * with a Portuguese message instead of returning null.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace MDFe_Util
{
    public class TCertificado
    {
        // Busca pelo nome (Subject) no repositório pessoal do usuário; nome vazio abre a seleção do Windows
        public X509Certificate2 BuscaNome(string Nome)
        {
            X509Certificate2Collection validos = CertificadosValidos();
            if (Nome == "")
            {
                // SingleSelection lets the user choose at most one certificate, so index 0 is the
                // only possible choice.
                X509Certificate2Collection escolhidos = X509Certificate2UI.SelectFromCollection(validos, "Certificado(s) Digital(is) disponível(is)", "Selecione o certificado digital para uso no aplicativo", X509SelectionFlag.SingleSelection);
                if (escolhidos.Count == 0)
                {
                    throw new Exception("Nenhum certificado digital foi selecionado.");
                }
                return escolhidos[0];
            }
            foreach (X509Certificate2 cert in validos)
            {
                // The whole distinguished name must match character for character, so a CN alone
                // does not match. A null name is not treated as empty and ends in the not-found
                // exception.
                if (cert.Subject == Nome)
                {
                    return cert;
                }
            }
            throw new Exception("Certificado digital não encontrado: " + Nome);
        }

        // Busca pelo número de série no repositório pessoal do usuário
        public X509Certificate2 BuscaNroSerie(string NroSerie)
        {
            foreach (X509Certificate2 cert in CertificadosValidos())
            {
                // Case is ignored, so a hex serial written in lower case still matches, but spaces
                // inside it are not removed.
                if (string.Equals(cert.SerialNumber, NroSerie, StringComparison.OrdinalIgnoreCase))
                {
                    return cert;
                }
            }
            throw new Exception("Certificado digital com número de série " + NroSerie + " não encontrado.");
        }

        private X509Certificate2Collection CertificadosValidos()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Passing false skips chain validation, so only the validity dates filter the store;
            // expired certificates never reach the searches.
            X509Certificate2Collection validos = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            store.Close();
            return validos;
        }
    }
}
