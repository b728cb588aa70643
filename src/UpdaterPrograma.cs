/*
 * Runs the elevated update in a staging folder chosen by the id on the command line, or runs a
 * self-test that writes PASS and FAIL lines to a log. Main holds a global mutex and the disposable
 * returned for the request path for the whole run. It reads the request and the signed manifest
 * and checks that the staged exe is newer and matches the manifest. It then writes started.txt and
 * waits for go.txt holding the manifest hash. After that it waits for the requesting launcher to
 * exit, refuses if the game is running, and lets the transaction swap the exe and keep the old
 * copy as previous.exe. Exit codes are 0 on success, 2 on cancel or timeout before go.txt, and 1
 * on any other error after its message is shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DrareDor
{
    internal static class UpdaterPrograma
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The self-test branch sits outside the try and needs no elevation; Selftest catches
            // its own errors and returns 1 on failure.
            if (args.Length == 2 && args[0] == "--selftest") return Selftest(args[1]);
            try
            {
                // Any other argument shape, or a process that is not elevated, ends in the message
                // box with exit code 1.
                if (args.Length != 2 || args[0] != "--apply-update" || !ArquivosAtualizacao.Elevado())
                    throw new InvalidOperationException("Inicie a atualizacao pelo launcher.");
                var id = args[1]; var pasta = ArquivosAtualizacao.Pasta(id);
                // The disposable returned for the request path is held until every step below has
                // run, like the mutex.
                using (ArquivosAtualizacao.PrenderDiretorios(Path.Combine(pasta, "request.json")))
                using (var m = new Mutex(false, @"Global\DrareDor.Update"))
                {
                    bool dono;
                    // WaitOne still grants ownership when it throws for an abandoned mutex, so the
                    // run continues as the owner.
                    try { dono = m.WaitOne(0); } catch (AbandonedMutexException) { dono = true; }
                    if (!dono) throw new InvalidOperationException("Outra atualizacao esta em andamento.");
                    try
                    {
                        var ped = PedidoAtualizacao.Ler(pasta);
                        var manifesto = new ValidadorAtualizacao().Validar(File.ReadAllBytes(Path.Combine(pasta, "manifest.json")));
                        // Only major, minor and build are compared, matching the three-part
                        // manifest versions; e.g. installed 1.2.3 with manifest 1.2.3 is refused,
                        // while 1.2.4 passes.
                        var anterior = FileVersionInfo.GetVersionInfo(ped.Alvo);
                        if (anterior.OriginalFilename != "DrareDor.exe" || anterior.ProductName != "DrareDor" ||
                            manifesto.Versao <= new Version(anterior.FileMajorPart, anterior.FileMinorPart, anterior.FileBuildPart))
                            throw new InvalidDataException("Atualizacao nao e mais nova que o launcher instalado.");
                        // Size, hash, x64 header and version resource of the staged copy are
                        // checked before the handshake, so a bad download never reaches the swap.
                        ValidadorAtualizacao.VerificarArquivo(Path.Combine(pasta, "DrareDor.exe"), manifesto);
                        ArquivosAtualizacao.Gravar(Path.Combine(pasta, "started.txt"), Encoding.UTF8.GetBytes("aplicando"));
                        var watch = Stopwatch.StartNew();
                        var go = Path.Combine(pasta, "go.txt");
                        while (!File.Exists(go))
                        {
                            // cancel.txt, or 20 seconds without go.txt, ends in
                            // OperationCanceledException, which Main maps to exit code 2; the
                            // folder is polled every 100 ms.
                            if (File.Exists(Path.Combine(pasta, "cancel.txt")) || watch.Elapsed > TimeSpan.FromSeconds(20)) throw new OperationCanceledException();
                            Thread.Sleep(100);
                        }
                        // The text must equal the upper-case manifest hash exactly, so lower-case
                        // hex or a trailing newline is rejected.
                        if (File.ReadAllText(go) != manifesto.Sha256) throw new InvalidDataException("Confirmacao invalida.");
                        // The old launcher is awaited first and the game check runs after it, so
                        // the swap starts only once both have passed.
                        AguardarPai(ped);
                        JogoFechado();
                        // The callback starts the replaced exe and decides whether the update
                        // holds; as the self-test expects, a false result makes Aplicar throw
                        // IOException with the previous copy back in place.
                        new TransacaoAtualizacao().Aplicar(ped.Alvo, Path.Combine(pasta, "DrareDor.exe"), Path.Combine(pasta, "previous.exe"),
                            ped.HashAnterior, manifesto, caminho => AbrirEConfirmar(caminho, id, pasta, manifesto));
                        // Written only after Aplicar returns; any exception above skips it.
                        ArquivosAtualizacao.Gravar(Path.Combine(pasta, "completed.txt"), Encoding.UTF8.GetBytes("Atualizacao concluida; backup anterior preservado."));
                    }
                    finally { m.ReleaseMutex(); }
                }
                return 0;
            }
            catch (OperationCanceledException) { return 2; }
            catch (Exception x) { System.Windows.Forms.MessageBox.Show(x.Message, "Atualizacao do DrareDor", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return 1; }
        }

        /// <summary>
        /// Exercises folder protection and the transaction on throwaway copies in a fresh staging
        /// folder, without starting any process; the first failure appends FAIL with the exception
        /// and returns 1.
        /// </summary>
        private static int Selftest(string log)
        {
            // PASS is written only after the condition held; a false condition throws with the
            // step name, which then appears in the FAIL line.
            void Check(bool ok, string nome) { if (!ok) throw new InvalidOperationException(nome); File.AppendAllText(log, "PASS: " + nome + Environment.NewLine); }
            try
            {
                // The log is overwritten here, so each run starts fresh, and it records whether
                // the process is elevated.
                var pasta = ArquivosAtualizacao.CriarPasta(); File.WriteAllText(log, "Selftest updater | administrador=" + ArquivosAtualizacao.Elevado() + Environment.NewLine);
                ArquivosAtualizacao.VerificarPastaProtegida(pasta); Check(true, "staging protegido por ACL Admin/SYSTEM");
                var atual = Path.Combine(pasta, "DrareDor.exe"); var novo = Path.Combine(pasta, "candidate.exe");
                ArquivosAtualizacao.Gravar(atual, Encoding.UTF8.GetBytes("anterior")); ArquivosAtualizacao.Gravar(novo, Encoding.UTF8.GetBytes("novo"));
                var hashAtual = ValidadorAtualizacao.HashArquivo(atual);
                var m = new ManifestoAtualizacao(new Version(1,0,0), new Uri(ValidadorAtualizacao.Endereco), 4, ValidadorAtualizacao.HashArquivo(novo), string.Empty, Array.Empty<byte>());
                // This verifier checks only the candidate's hash, so tiny text files pass without
                // the size and PE checks of VerificarArquivo; the confirmation callback below
                // reads the replaced file instead of starting it.
                var tx = new TransacaoAtualizacao((p, mm) => { if (ValidadorAtualizacao.HashArquivo(p) != mm.Sha256) throw new InvalidDataException(); }, null);
                tx.Aplicar(atual, novo, Path.Combine(pasta, "previous.exe"), hashAtual, m, p => File.ReadAllText(p) == "novo");
                Check(File.ReadAllText(atual) == "novo" && File.ReadAllText(Path.Combine(pasta, "previous.exe")) == "anterior", "substituicao e backup em copias descartaveis");
                ArquivosAtualizacao.Gravar(Path.Combine(pasta, "candidate2.exe"), Encoding.UTF8.GetBytes("outro"));
                // m2 keeps the first manifest's version and address but takes the second
                // candidate's hash; its size of 5 matches the five bytes of "outro".
                var m2 = m with { Sha256 = ValidadorAtualizacao.HashArquivo(Path.Combine(pasta, "candidate2.exe")), Tamanho = 5 };
                var naoConfirmou = false;
                // The expected previous hash is m.Sha256 because the target now holds the first
                // candidate; the callback always refuses, so Aplicar must throw IOException and
                // leave "novo" in place.
                try { tx.Aplicar(atual, Path.Combine(pasta, "candidate2.exe"), Path.Combine(pasta, "previous2.exe"), m.Sha256, m2, _ => false); } catch (IOException) { naoConfirmou = true; }
                Check(naoConfirmou && File.ReadAllText(atual) == "novo", "sem confirmacao restaura copia anterior");
                File.AppendAllText(log, "PASS: nenhum aplicativo externo ou jogo iniciado; encerramento normal." + Environment.NewLine);
                return 0;
            }
            catch (Exception x) { File.AppendAllText(log, "FAIL: " + x + Environment.NewLine); return 1; }
        }
        /// <summary>
        /// Throws if any process with the game's name runs; all returned process objects are
        /// disposed before the decision is acted on.
        /// </summary>
        private static void JogoFechado()
        {
            var processos = Process.GetProcessesByName("ShooterGame");
            var aberto = processos.Length > 0;
            foreach (var p in processos) p.Dispose();
            if (aberto) throw new InvalidOperationException("Feche o ARK antes de atualizar o launcher.");
        }
        private static void AguardarPai(PedidoAtualizacao pedido)
        {
            Process? pai;
            // A pid that no longer exists means the launcher already exited, so there is nothing
            // to wait for.
            try { pai = Process.GetProcessById(pedido.Pid); } catch (ArgumentException) { return; }
            using (pai)
            {
                // Start time and main module path must both match the request, tying the pid to
                // the launcher that made it.
                var inicio = pai.StartTime.ToUniversalTime();
                if (inicio.Ticks != pedido.InicioUtcTicks || !string.Equals(pai.MainModule!.FileName, pedido.Alvo, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Identidade do launcher de origem mudou.");
                // On timeout nothing has been replaced yet, since the swap only runs after this
                // returns.
                if (!pai.WaitForExit(20000)) throw new TimeoutException("O launcher anterior nao fechou. Nenhum arquivo foi substituido.");
            }
        }
        /// <summary>
        /// Starts the new exe with --updated and the id, then polls every 100 ms for up to 30
        /// seconds for ready.txt holding the manifest hash; it returns false if the process exits
        /// first or time runs out.
        /// </summary>
        private static bool AbrirEConfirmar(string alvo, string id, string pasta, ManifestoAtualizacao manifesto)
        {
            var info = new ProcessStartInfo(alvo, "--updated " + id) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(alvo)! };
            using var nova = Process.Start(info)!; var confirmou = false;
            // On every unconfirmed path, finally kills the still-running process and throws
            // IOException if it has not ended within 10 seconds.
            try
            {
                var watch = Stopwatch.StartNew(); var ready = Path.Combine(pasta, "ready.txt");
                while (watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    if (nova.HasExited) return false;
                    if (File.Exists(ready) && File.ReadAllText(ready) == manifesto.Sha256) { confirmou = true; return true; }
                    Thread.Sleep(100);
                }
                return false;
            }
            finally { if (!confirmou && !nova.HasExited) { nova.Kill(); if (!nova.WaitForExit(10000)) throw new IOException("A nova janela nao encerrou; backup preservado."); } }
        }
    }

    /// <summary>
    /// Staging folders live under the common application data folder, one per update id, and
    /// only Administrators and SYSTEM may touch them, so an unelevated process cannot change the
    /// files the elevated updater has checked.
    /// </summary>
    internal static class ArquivosAtualizacao
    {
        private static readonly string Raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DrareDor", "Updates");
        private static readonly SecurityIdentifier[] Donos = { new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) };

        public static bool Elevado() { using (var eu = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(eu).IsInRole(WindowsBuiltInRole.Administrator); }

        // The id is parsed as the Guid CriarPasta names folders with, so no other text, such as
        // a relative path, can point the elevated updater outside the staging root.
        public static string Pasta(string id) => Path.Combine(Raiz, Guid.ParseExact(id, "N").ToString("N"));

        public static string CriarPasta()
        {
            // Protection drops the inherited rules, so the folder and what is created in it carry
            // only the two rules added here.
            var regras = new DirectorySecurity(); regras.SetAccessRuleProtection(true, false);
            foreach (var dono in Donos) regras.AddAccessRule(new FileSystemAccessRule(dono, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(Raiz); var pasta = Pasta(Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta, regras); return pasta;
        }

        public static void VerificarPastaProtegida(string pasta)
        {
            // A deny rule only takes rights away, so just allow rules for anyone but the two
            // owners fail.
            var regras = Directory.GetAccessControl(pasta);
            if (!regras.AreAccessRulesProtected || regras.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
                .Any(r => r.AccessControlType == AccessControlType.Allow && !Donos.Any(d => d.Equals(r.IdentityReference))))
                throw new UnauthorizedAccessException("Pasta de atualizacao sem protecao: " + pasta);
        }

        // Windows refuses to rename or replace a folder while a file inside it is open, so the
        // open request pins the staging folder and every folder above it; sharing only reads
        // keeps the request itself from being rewritten meanwhile.
        public static IDisposable PrenderDiretorios(string arquivo) => File.Open(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read);

        public static void Gravar(string caminho, byte[] bytes) => File.WriteAllBytes(caminho, bytes);
    }

    /// <summary>
    /// request.json as the launcher writes it: the installed exe to replace, the launcher's pid
    /// and UTC start ticks so AguardarPai can tell it from a reused pid, and the installed exe's
    /// upper-case hash so Aplicar can refuse a file that changed since the request.
    /// </summary>
    internal sealed class PedidoAtualizacao
    {
        public string Alvo { get; set; } = string.Empty;
        public int Pid { get; set; }
        public long InicioUtcTicks { get; set; }
        public string HashAnterior { get; set; } = string.Empty;

        public static PedidoAtualizacao Ler(string pasta) =>
            new JavaScriptSerializer { MaxJsonLength = ValidadorAtualizacao.LimiteManifesto, RecursionLimit = 8 }.Deserialize<PedidoAtualizacao>(File.ReadAllText(Path.Combine(pasta, "request.json")));
    }

    /// <summary>
    /// Swaps the installed exe for the verified candidate, keeping a backup that is put back when
    /// the new exe does not confirm. The verifier and hash can be passed in so the self-test can
    /// run on small text files; by default they are the manifest checks of ValidadorAtualizacao.
    /// </summary>
    internal sealed class TransacaoAtualizacao
    {
        private readonly Action<string, ManifestoAtualizacao> verificar;
        private readonly Func<string, string> hash;

        public TransacaoAtualizacao(Action<string, ManifestoAtualizacao>? verificar = null, Func<string, string>? hash = null)
        {
            this.verificar = verificar ?? ValidadorAtualizacao.VerificarArquivo;
            this.hash = hash ?? ValidadorAtualizacao.HashArquivo;
        }

        public void Aplicar(string alvo, string novo, string backup, string hashAnterior, ManifestoAtualizacao manifesto, Func<string, bool> confirmar)
        {
            // Both checks run before any file is written, so a refusal leaves everything as it was.
            if (hash(alvo) != hashAnterior) throw new InvalidDataException("O launcher instalado mudou desde o pedido de atualizacao.");
            verificar(novo, manifesto);
            File.Copy(alvo, backup, true); File.Copy(novo, alvo, true);
            if (!confirmar(alvo)) { File.Copy(backup, alvo, true); throw new IOException("A nova versao nao confirmou; versao anterior restaurada."); }
        }
    }
}
