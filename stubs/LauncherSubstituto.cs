/*
 * Stand-in for two programs this project does not hold: the DrareDor launcher, which stages an
 * update and is started again by the updater, and the update server, which signs the manifest.
 *   --publish <exe> <signing key>   prints the signed manifest of exe, as the update server does;
 *   --stage <manifest.json> <exe>   stages the update, as the installed launcher does, and exits;
 *   --updated <id>                  answers the updater with ready.txt, as the new launcher does.
 * Under Mono a running launcher's main module is the Mono runtime, which AguardarPai would refuse,
 * so --stage exits and its caller writes go.txt once started.txt appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DrareDor
{
    internal static class LauncherSubstituto
    {
        private static int Main(string[] args)
        {
            var proprio = Assembly.GetEntryAssembly()!.Location; var json = new JavaScriptSerializer();
            if (args.Length == 3 && args[0] == "--publish")
            {
                // The payload carries exactly the fields Validar demands, read from the exe itself.
                var info = FileVersionInfo.GetVersionInfo(args[1]); var versao = info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart;
                var payload = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object>
                {
                    ["schema"] = 1, ["kind"] = "draredor-update", ["channel"] = "stable", ["product"] = "DrareDor", ["architecture"] = "win-x64", ["framework"] = "net472",
                    ["version"] = versao, ["publishedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    ["url"] = "https://updates.launcher-host.example/launcher/releases/" + versao + "/DrareDor.exe",
                    ["size"] = (int)new FileInfo(args[1]).Length, ["sha256"] = ValidadorAtualizacao.HashArquivo(args[1]), ["notes"] = "Versao " + versao,
                }));
                using var rsa = new RSACryptoServiceProvider(); rsa.PersistKeyInCsp = false; rsa.FromXmlString(File.ReadAllText(args[2]));
                Console.Write(json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) }));
                return 0;
            }
            if (args.Length == 3 && args[0] == "--stage")
            {
                var pasta = ArquivosAtualizacao.CriarPasta();
                File.Copy(args[1], Path.Combine(pasta, "manifest.json")); File.Copy(args[2], Path.Combine(pasta, "DrareDor.exe"));
                using var eu = Process.GetCurrentProcess();
                var pedido = new PedidoAtualizacao { Alvo = proprio, Pid = eu.Id, InicioUtcTicks = eu.StartTime.ToUniversalTime().Ticks, HashAnterior = ValidadorAtualizacao.HashArquivo(proprio) };
                ArquivosAtualizacao.Gravar(Path.Combine(pasta, "request.json"), Encoding.UTF8.GetBytes(json.Serialize(pedido)));
                Console.WriteLine(pasta);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--updated")
            {
                // The updater counts a launcher that exits before it is done as a failed update,
                // so this one waits for completed.txt, for as long as the updater waits for ready.txt.
                var pasta = ArquivosAtualizacao.Pasta(args[1]);
                ArquivosAtualizacao.Gravar(Path.Combine(pasta, "ready.txt"), Encoding.UTF8.GetBytes(ValidadorAtualizacao.HashArquivo(proprio)));
                for (var watch = Stopwatch.StartNew(); !File.Exists(Path.Combine(pasta, "completed.txt")) && watch.Elapsed < TimeSpan.FromSeconds(30);) Thread.Sleep(100);
                return 0;
            }
            Console.Error.WriteLine("Uso: DrareDor.exe --publish <exe> <chave> | --stage <manifest.json> <exe> | --updated <id>");
            return 1;
        }
    }
}
