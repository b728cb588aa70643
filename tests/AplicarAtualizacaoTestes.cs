using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DrareDor.Testes
{
    /// <summary>
    /// The apply job as the launcher runs it: the real updater exe started as a process on a
    /// folder that the stand-in launcher staged, with the stand-in built as 1.0.0 and 1.0.1.
    /// </summary>
    public class AplicarAtualizacaoTestes : IDisposable
    {
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private static string Substituto(string versao) => Path.GetFullPath(Path.Combine(Base, "../../../../stubs/bin", versao));
        private static readonly string Novo = Path.Combine(Substituto("1.0.1"), "DrareDor.exe");
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own GUID-named install
        /// folder.
        /// </summary>
        private readonly string instalacao = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string instalado, manifesto;
        private string? pasta;

        public AplicarAtualizacaoTestes()
        {
            // Copies the whole 1.0.0 build folder, not just the exe, so the installed copy runs
            // with the files beside it.
            foreach (var arquivo in Directory.GetFiles(Substituto("1.0.0"))) File.Copy(arquivo, Path.Combine(instalacao, Path.GetFileName(arquivo)));
            instalado = Path.Combine(instalacao, "DrareDor.exe"); manifesto = Path.Combine(instalacao, "manifest.json");
            // The 1.0.1 build publishes itself, so the manifest's size and hash are those of the
            // exact file that is staged later.
            File.WriteAllText(manifesto, Rodar(Novo, "--publish", Novo, Path.Combine(Base, "../../../../stubs/ChaveAssinatura.xml")));
        }

        /// <summary>
        /// pasta stays null when no staging ran, as in VerificarArquivoAceitaSoOExeDoManifesto.
        /// </summary>
        public void Dispose() { Directory.Delete(instalacao, true); if (pasta != null) Directory.Delete(pasta, true); }

        /// <summary>
        /// Each argument is wrapped in quotes so temp paths with spaces stay one argument; stdout
        /// is redirected so Rodar can read it.
        /// </summary>
        private static Process Iniciar(string exe, params string[] args) =>
            Process.Start(new ProcessStartInfo(exe, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true })!;

        private static string Rodar(string exe, params string[] args)
        {
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe;
            // Trim drops the newline after the printed folder path.
            using var processo = Iniciar(exe, args); var saida = processo.StandardOutput.ReadToEnd(); processo.WaitForExit();
            Assert.Equal(0, processo.ExitCode); return saida.Trim();
        }

        // Stages as the installed launcher, then answers the updater's started.txt with the file
        // the launcher would write: go.txt with the manifest's hash, or cancel.txt.
        private int Aplicar(string resposta)
        {
            // The stage run prints the folder it created, and only the folder's name is passed to
            // the updater as the id.
            pasta = Rodar(instalado, "--stage", manifesto, Novo);
            using var updater = Iniciar(Path.Combine(Base, "DrareDor.Updater.exe"), "--apply-update", Path.GetFileName(pasta));
            // Stops waiting early if the updater has already exited, so a failed start ends as a
            // wrong exit code rather than a 30-second stall.
            for (var watch = Stopwatch.StartNew(); !File.Exists(Path.Combine(pasta, "started.txt")) && !updater.HasExited && watch.Elapsed < TimeSpan.FromSeconds(30);) Thread.Sleep(100);
            // The hash of Novo equals the manifest's sha256, because --publish hashed that same
            // file.
            File.WriteAllText(Path.Combine(pasta, resposta), ValidadorAtualizacao.HashArquivo(Novo));
            Assert.True(updater.WaitForExit(60000));
            return updater.ExitCode;
        }

        [Fact]
        public void GoTrocaOLauncherInstalado()
        {
            var anterior = ValidadorAtualizacao.HashArquivo(instalado);
            Assert.Equal(0, Aplicar("go.txt"));
            Assert.True(File.Exists(Path.Combine(pasta!, "completed.txt")));
            // FileVersion has four parts, so build 1.0.1 reads as 1.0.1.0.
            Assert.Equal("1.0.1.0", FileVersionInfo.GetVersionInfo(instalado).FileVersion);
            Assert.Equal(ValidadorAtualizacao.HashArquivo(Novo), ValidadorAtualizacao.HashArquivo(instalado));
            // The staged folder keeps the replaced 1.0.0 exe as previous.exe.
            Assert.Equal(anterior, ValidadorAtualizacao.HashArquivo(Path.Combine(pasta!, "previous.exe")));
        }

        [Fact]
        public void CancelSaiComDoisSemTrocar()
        {
            var anterior = ValidadorAtualizacao.HashArquivo(instalado);
            Assert.Equal(2, Aplicar("cancel.txt"));
            Assert.Equal(anterior, ValidadorAtualizacao.HashArquivo(instalado));
        }

        [Fact]
        public void VerificarArquivoAceitaSoOExeDoManifesto()
        {
            var m = new ValidadorAtualizacao().Validar(File.ReadAllBytes(manifesto));
            ValidadorAtualizacao.VerificarArquivo(Novo, m);
            // Flipping one bit of the middle byte keeps the size but changes the hash, so this
            // rejection comes from the hash check.
            var copia = Path.Combine(instalacao, "copia.exe"); var bytes = File.ReadAllBytes(Novo); bytes[bytes.Length / 2] ^= 1; File.WriteAllBytes(copia, bytes);
            Assert.Throws<InvalidDataException>(() => ValidadorAtualizacao.VerificarArquivo(copia, m));
            // with copies the record and changes only Tamanho, so the genuine file now fails on
            // size alone.
            Assert.Throws<InvalidDataException>(() => ValidadorAtualizacao.VerificarArquivo(Novo, m with { Tamanho = m.Tamanho + 1 }));
        }
    }
}
