/*
 * Turns the manifest bytes into a ManifestoAtualizacao and checks a staged executable against it.
 * Validar requires an outer JSON holding exactly payload and signature, and verifies the payload
 * with an RSA-3072 SHA-256 signature against the public key. It then demands an exact field set
 * with fixed product, channel, architecture and framework, a plain three-part version, a 64-digit
 * hex hash and a download address rebuilt from the version. The hash is stored in upper case, the
 * same form Hash produces, so later string comparisons are exact. VerificarArquivo ties a file on
 * disk to those values by size, hash, PE header and version resource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Web.Script.Serialization;

namespace DrareDor
{
    /// <summary>
    /// Tamanho is the expected byte count of the exe, Sha256 its upper-case hex hash, and Envelope
    /// a copy of the full signed manifest bytes.
    /// </summary>
    internal sealed record ManifestoAtualizacao(Version Versao, Uri Url, int Tamanho, string Sha256, string Novidades, byte[] Envelope);

    internal sealed class ValidadorAtualizacao
    {
        public const string Endereco = "https://updates.launcher-host.example/launcher/updates/stable.json";
        /// <summary>
        /// The manifest is capped at 32 KiB both as raw bytes and as JSON length; the exe is capped
        /// at 64 MiB.
        /// </summary>
        public const int LimiteManifesto = 32 * 1024;
        public const int LimiteExe = 64 * 1024 * 1024;
        private readonly string chave;
        /// <summary>
        /// The clock can be passed in so the publish-time check can be tested; by default it reads
        /// DateTimeOffset.UtcNow.
        /// </summary>
        private readonly Func<DateTimeOffset> agora;

        public ValidadorAtualizacao(string? chave = null, Func<DateTimeOffset>? agora = null)
        {
            // Without an explicit key, the XML public key is read from the embedded resource.
            if (chave == null) using (Stream? recurso = typeof(ValidadorAtualizacao).Assembly.GetManifestResourceStream("Welveria.Catalogo.PublicKey.xml"))
                using (var leitor = new StreamReader(recurso!)) chave = leitor.ReadToEnd();
            this.chave = chave;
            this.agora = agora ?? (() => DateTimeOffset.UtcNow);
        }

        private static string Texto(Dictionary<string, object?> dados, string campo)
        {
            // Only string values pass; a number or null in a text field is rejected.
            if (!dados.TryGetValue(campo, out var valor) || valor is not string s) throw new InvalidDataException("Campo invalido: " + campo);
            return s;
        }

        private static int Inteiro(Dictionary<string, object?> dados, string campo)
        {
            // Only a boxed int passes; any other numeric type the serializer produces is rejected.
            if (!dados.TryGetValue(campo, out var valor) || valor is not int i) throw new InvalidDataException("Campo invalido: " + campo);
            return i;
        }

        private static void Campos(Dictionary<string, object?>? dados, params string[] campos)
        {
            // Exactly the listed keys are required: the count must match and every name must be
            // present, so a missing or extra key fails.
            if (dados == null || dados.Count != campos.Length || campos.Any(c => !dados.ContainsKey(c))) throw new InvalidDataException("Formato de atualizacao desconhecido.");
        }

        public ManifestoAtualizacao Validar(byte[] bytes)
        {
            // The size is checked before decoding, and the strict UTF-8 decoder throws on invalid
            // bytes instead of replacing them.
            if (bytes == null || bytes.Length == 0 || bytes.Length > LimiteManifesto) throw new InvalidDataException("Tamanho de manifesto invalido.");
            var utf8 = new UTF8Encoding(false, true); var json = new JavaScriptSerializer { MaxJsonLength = LimiteManifesto, RecursionLimit = 8 };
            var topo = json.Deserialize<Dictionary<string, object?>>(utf8.GetString(bytes));
            Campos(topo, "payload", "signature");
            var payload = Convert.FromBase64String(Texto(topo, "payload")); var assinatura = Convert.FromBase64String(Texto(topo, "signature"));
            // 384 bytes is the signature length of a 3072-bit key, which the key-size check below
            // also requires.
            if (payload.Length > 16 * 1024 || assinatura.Length != 384) throw new InvalidDataException("Tamanho de assinatura/payload invalido.");
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(chave);
                // The signature is verified over the raw payload bytes before they are parsed, so
                // unsigned content never reaches the field checks.
                if (rsa.KeySize != 3072 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), assinatura)) throw new CryptographicException("Assinatura da atualizacao invalida."); }
            var dados = json.Deserialize<Dictionary<string, object?>>(utf8.GetString(payload));
            Campos(dados, "schema", "kind", "channel", "product", "architecture", "framework", "version", "publishedUtc", "url", "size", "sha256", "notes");
            var versaoTexto = Texto(dados, "version"); var sha = Texto(dados, "sha256"); var notas = Texto(dados, "notes");
            if (Inteiro(dados, "schema") != 1 || Texto(dados, "kind") != "draredor-update" || Texto(dados, "channel") != "stable" || Texto(dados, "product") != "DrareDor" ||
                Texto(dados, "architecture") != "win-x64" || Texto(dados, "framework") != "net472" || !Regex.IsMatch(versaoTexto, @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$") ||
                !Version.TryParse(versaoTexto, out var versao) || !Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$") || notas.Length > 2000 || notas.Any(c => char.IsControl(c) && c is not '\r' and not '\n' and not '\t'))
                throw new InvalidDataException("Metadados de atualizacao invalidos.");
            // The payload URL is not used as given; it must equal one built from the version, e.g.
            // 2.0.1 requires the releases path ending in 2.0.1/DrareDor.exe.
            var tamanho = Inteiro(dados, "size"); var url = "https://updates.launcher-host.example/launcher/releases/" + versaoTexto + "/DrareDor.exe";
            if (Texto(dados, "url") != url || tamanho is < 1024 or > LimiteExe) throw new InvalidDataException("Endereco/tamanho de download nao permitido.");
            // The publish time must be whole seconds with a Z suffix and may lie at most 10
            // minutes ahead of the injected clock.
            if (!DateTimeOffset.TryParseExact(Texto(dados, "publishedUtc"), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var publicado) || publicado > agora().AddMinutes(10))
                throw new InvalidDataException("Data da atualizacao invalida ou futura.");
            // Cloning the input means later changes to the caller's array cannot alter the stored
            // envelope.
            return new ManifestoAtualizacao(versao, new Uri(url), tamanho, sha.ToUpperInvariant(), notas, (byte[])bytes.Clone());
        }

        internal static string Hash(Stream stream)
        {
            using var sha = SHA256.Create();
            // Produces 64 upper-case hex chars without separators, the form compared against the
            // manifest's Sha256.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        internal static string HashArquivo(string caminho)
        {
            // FileShare.Read lets others read the file but not write it while the hash is
            // computed.
            using (var arq = File.Open(caminho, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hash(arq);
        }

        public static void VerificarArquivo(string caminho, ManifestoAtualizacao manifesto)
        {
            using (var arq = File.Open(caminho, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Length and hash are checked first, so header parsing works on exactly the bytes
                // the manifest describes.
                if (arq.Length != manifesto.Tamanho || Hash(arq) != manifesto.Sha256) throw new InvalidDataException("Download incompleto ou SHA-256 diferente.");
                // Hash read the stream to its end, so the position is reset; the reader leaves the
                // stream open for the using block.
                arq.Position = 0; using var reader = new BinaryReader(arq, Encoding.UTF8, true);
                if (reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("Arquivo nao e executavel Windows.");
                // Offset 0x3C of the DOS header holds the PE header offset; the bounds keep it
                // past the 64-byte DOS header and leave room for the signature and machine field.
                arq.Position = 0x3C; int pe = reader.ReadInt32();
                if (pe < 64 || pe > arq.Length - 32) throw new InvalidDataException("Cabecalho PE invalido.");
                arq.Position = pe;
                const uint PE = 0x00004550;
                const uint IMAGEM_X64 = 0x8664;
                // The PE signature is followed directly by the machine field, which must be x64.
                if (reader.ReadUInt32() != PE || reader.ReadUInt16() != IMAGEM_X64) throw new InvalidDataException("Executavel nao e x64.");
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(caminho);
                // The version resource must equal the manifest version exactly, not merely be
                // newer.
                if (info.OriginalFilename != "DrareDor.exe" || info.ProductName != "DrareDor" || new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart) != manifesto.Versao)
                    throw new InvalidDataException("Nome/produto/versao do executavel nao corresponde ao manifesto.");
            }
        }
    }
}
