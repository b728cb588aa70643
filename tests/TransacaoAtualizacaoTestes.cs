/*
 * Exercises TransacaoAtualizacao.Aplicar on small text files in a temp folder. The target holds
 * "anterior" and the candidate "novo", and a hand-built manifest carries the candidate's hash. The
 * final argument is a confirmation callback that receives a path. The tests cover a confirmed swap
 * that keeps a backup, a rollback when confirmation returns false, and a refusal that happens
 * before any file changes.
 */
using System;
using System.IO;
using Xunit;

namespace DrareDor.Testes
{
    public class TransacaoAtualizacaoTestes : IDisposable
    {
        private readonly string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string alvo, novo, backup;
        private readonly ManifestoAtualizacao manifesto;
        // Checks only the candidate's hash, as the self-test does, so small text files can stand
        // in for executables.
        private readonly TransacaoAtualizacao transacao = new TransacaoAtualizacao((p, m) => { if (ValidadorAtualizacao.HashArquivo(p) != m.Sha256) throw new InvalidDataException(); });

        public TransacaoAtualizacaoTestes()
        {
            alvo = Path.Combine(pasta, "DrareDor.exe"); novo = Path.Combine(pasta, "novo.exe"); backup = Path.Combine(pasta, "previous.exe");
            File.WriteAllText(alvo, "anterior"); File.WriteAllText(novo, "novo");
            // 4 is the UTF-8 byte length of "novo"; the URL, notes and signature bytes are
            // placeholders.
            manifesto = new ManifestoAtualizacao(new Version(1, 0, 1), new Uri("https://updates.launcher-host.example/"), 4, ValidadorAtualizacao.HashArquivo(novo), string.Empty, Array.Empty<byte>());
        }

        public void Dispose() => Directory.Delete(pasta, true);

        [Fact]
        public void ConfirmadaTrocaEGuardaBackup()
        {
            string? confirmado = null;
            // The callback reads the path it is given and finds "novo", so the swap happens before
            // confirmation is asked.
            transacao.Aplicar(alvo, novo, backup, ValidadorAtualizacao.HashArquivo(alvo), manifesto, p => { confirmado = File.ReadAllText(p); return true; });
            Assert.Equal("novo", confirmado);
            Assert.Equal("novo", File.ReadAllText(alvo));
            Assert.Equal("anterior", File.ReadAllText(backup));
        }

        [Fact]
        public void SemConfirmacaoRestauraBackup()
        {
            // A false confirmation comes back as an IOException, with the target restored.
            Assert.Throws<IOException>(() => transacao.Aplicar(alvo, novo, backup, ValidadorAtualizacao.HashArquivo(alvo), manifesto, _ => false));
            Assert.Equal("anterior", File.ReadAllText(alvo));
        }

        [Fact]
        public void RecusaAntesDeTocarEmArquivos()
        {
            var chamado = false;
            // The expected previous hash passed here is the candidate's, not the target's; the
            // second call instead changes the candidate so its hash no longer matches.
            Assert.Throws<InvalidDataException>(() => transacao.Aplicar(alvo, novo, backup, manifesto.Sha256, manifesto, _ => chamado = true));
            File.WriteAllText(novo, "trocado");
            Assert.Throws<InvalidDataException>(() => transacao.Aplicar(alvo, novo, backup, ValidadorAtualizacao.HashArquivo(alvo), manifesto, _ => chamado = true));
            Assert.False(chamado || File.Exists(backup));
            Assert.Equal("anterior", File.ReadAllText(alvo));
        }
    }
}
