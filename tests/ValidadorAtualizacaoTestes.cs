using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace DrareDor.Testes
{
    public class ValidadorAtualizacaoTestes
    {
        // The stand-in update server's private key, the other half of the embedded public key.
        private static readonly string ChavePrivada = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ChaveAssinatura.xml"));

        private static Dictionary<string, object> Payload(string versao = "1.2.3") => new Dictionary<string, object>
        {
            ["schema"] = 1, ["kind"] = "draredor-update", ["channel"] = "stable", ["product"] = "DrareDor", ["architecture"] = "win-x64", ["framework"] = "net472",
            ["version"] = versao, ["publishedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), ["url"] = "https://updates.launcher-host.example/launcher/releases/" + versao + "/DrareDor.exe",
            ["size"] = 4096, ["sha256"] = new string('a', 64), ["notes"] = "Correcoes",
        };

        private static byte[] Assinar(Dictionary<string, object> payload, Func<string, string>? alterar = null)
        {
            var texto = new JavaScriptSerializer().Serialize(payload); var bytes = Encoding.UTF8.GetBytes(texto);
            using var rsa = new RSACryptoServiceProvider(); rsa.FromXmlString(ChavePrivada);
            var assinatura = rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"));
            // The signature is made over the original bytes before alterar swaps the text, so the
            // envelope carries a valid signature for content it no longer holds.
            if (alterar != null) bytes = Encoding.UTF8.GetBytes(alterar(texto));
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(assinatura) }));
        }

        [Fact]
        public void ManifestoAssinadoDaOsCampos()
        {
            var m = new ValidadorAtualizacao().Validar(Assinar(Payload()));
            Assert.Equal(new Version(1, 2, 3), m.Versao);
            Assert.Equal("https://updates.launcher-host.example/launcher/releases/1.2.3/DrareDor.exe", m.Url.ToString());
            Assert.Equal(4096, m.Tamanho);
            // Validar returns the hex hash upper-cased, so the 64 'a' come back as 64 'A'.
            Assert.Equal(new string('A', 64), m.Sha256);
            Assert.Equal("Correcoes", m.Novidades);
        }

        [Fact]
        public void ManifestoAlteradoOuForaDasRegrasERecusado()
        {
            var validador = new ValidadorAtualizacao();
            Assert.Throws<CryptographicException>(() => validador.Validar(Assinar(Payload(), t => t.Replace("1.2.3", "1.2.4"))));
            var faltando = Payload(); faltando.Remove("notes");
            var sobrando = Payload(); sobrando["extra"] = "x";
            // Still signed and well formed, but the URL names 9.9.9 while version is 1.2.3.
            var outraUrl = Payload(); outraUrl["url"] = "https://updates.launcher-host.example/launcher/releases/9.9.9/DrareDor.exe";
            // A publish time 11 minutes ahead of now is refused.
            var futuro = Payload(); futuro["publishedUtc"] = DateTime.UtcNow.AddMinutes(11).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            foreach (var payload in new[] { faltando, sobrando, outraUrl, futuro })
                Assert.Throws<InvalidDataException>(() => validador.Validar(Assinar(payload)));
        }
    }
}
