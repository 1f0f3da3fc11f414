/*
 * Tests run the compiled updater under mono against a fresh HOME per test and check both what it
 * leaves on disk and what the substitute NordaTix prints. Each test may seed the app folder first,
 * then calls Abrir. Abrir starts the process, reads its output and presses Return on lingering
 * "NordaTix" windows until the process exits. The shared fields only name paths under that
 * temporary home, and Dispose deletes the whole home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Abre o Atualizador.exe compilado com mono, como o usuário, numa casa (HOME) nova a
/// cada teste: o LocalApplicationData fica em casa/.local/share.
/// </summary>
public class LancadorTestes : IDisposable
{
    /// <summary>
    /// Expected contents of the .pronto marker once preparation succeeds.
    /// </summary>
    private const string ASSINATURA = "2.6.18|147080523";

    private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/atualizador/bin/Debug/net48/Atualizador.exe"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty home.
    /// </summary>
    private readonly string casa = Directory.CreateTempSubdirectory("nordatix").FullName;
    private readonly string nordatix;
    private readonly string pasta;
    private int teclas; // quantas vezes o Abrir apertou Return numa janela "NordaTix"

    public LancadorTestes()
    {
        nordatix = Path.Combine(casa, ".local", "share", "NordaTix");
        pasta = Path.Combine(nordatix, "app-2.6.18");
    }

    public void Dispose()
    {
        Directory.Delete(casa, true);
    }

    [Fact]
    public void PrimeiraAberturaPreparaAPastaEAbreONordaTixComOsArgumentos()
    {
        // The launcher is given ELECTRON_RUN_AS_NODE=1, but the expected output shows it empty, so
        // the launcher must clear the variable before starting NordaTix.
        int codigo = Abrir(out string saida, ambiente => ambiente["ELECTRON_RUN_AS_NODE"] = "1",
            "a b", "c", "d\"e");

        Assert.Equal(0, codigo);
        Assert.True(File.Exists(Path.Combine(pasta, "NordaTix.exe")));
        Assert.Equal(ASSINATURA, File.ReadAllText(Path.Combine(pasta, ".pronto")));
        // The output lines are the working directory, then one line per argument with spaces and
        // quotes intact, then the variable line; RemoveEmptyEntries drops the trailing newline.
        Assert.Equal(new[] { pasta, "a b", "c", "d\"e", "ELECTRON_RUN_AS_NODE=" },
            saida.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void AberturaSeguinteAbreDiretoSemJanelaNemDescompactar()
    {
        Assert.Equal(0, Abrir(out _));
        string extra = Path.Combine(pasta, "extra.txt");
        File.WriteAllText(extra, "fica");

        // With DISPLAY removed, this run only passes if no window is needed.
        int codigo = Abrir(out string saida, ambiente => ambiente.Remove("DISPLAY"));

        Assert.Equal(0, codigo);
        Assert.StartsWith(pasta + "\n", saida);
        // The file added after the first run survives, which shows the folder was not extracted
        // again.
        Assert.True(File.Exists(extra));
    }

    [Fact]
    public void PacoteNovoPreparaDeNovoEApagaAsPastasAntigas()
    {
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "NordaTix.exe"), "velho");
        File.WriteAllText(Path.Combine(pasta, "velho.txt"), "velho");
        // A marker holding a different value makes the existing folder count as stale.
        File.WriteAllText(Path.Combine(pasta, ".pronto"), "2.6.18|1");
        Directory.CreateDirectory(Path.Combine(nordatix, "app-2.6.17"));

        int codigo = Abrir(out string saida);

        Assert.Equal(0, codigo);
        Assert.Equal(ASSINATURA, File.ReadAllText(Path.Combine(pasta, ".pronto")));
        Assert.False(File.Exists(Path.Combine(pasta, "velho.txt")));
        Assert.False(Directory.Exists(Path.Combine(nordatix, "app-2.6.17")));
        Assert.StartsWith(pasta + "\n", saida);
    }

    [Fact]
    public void FalhaAoPrepararAvisaENaoAbreNada()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(nordatix)!);
        // A file where the NordaTix folder belongs makes preparation fail.
        File.WriteAllText(nordatix, "um arquivo no lugar da pasta");

        int codigo = Abrir(out string saida);

        Assert.Equal(1, codigo);
        Assert.NotEqual(0, teclas); // a caixa de erro esperou o usuário
        // Empty output means the substitute NordaTix never ran.
        Assert.Equal("", saida);
    }

    /// <summary>
    /// Roda o lançador até ele terminar, apertando Return nas janelas "NordaTix" que
    /// seguem abertas de uma volta de 300 ms para a outra (fecha a caixa de erro; na
    /// janelinha de progresso não faz nada), e devolve o que ele e o NordaTix
    /// substituto escreveram.
    /// </summary>
    private int Abrir(out string saida, Action<IDictionary<string, string?>>? ambiente = null,
        params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", args.Prepend(Exe))
        {
            RedirectStandardOutput = true
        };
        info.Environment["HOME"] = casa;
        // Without XDG_DATA_HOME, mono derives LocalApplicationData from HOME.
        info.Environment.Remove("XDG_DATA_HOME");
        ambiente?.Invoke(info.Environment);

        using Process lancador = Process.Start(info)!;
        // Output is read concurrently so a full pipe cannot stall the child while we poll.
        Task<string> leitura = lancador.StandardOutput.ReadToEndAsync();
        string[] antes = new string[0];
        while (!lancador.WaitForExit(300))
        {
            string[] janelas = Xdotool("search", "--name", "^NordaTix$")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Only windows seen in two consecutive 300 ms polls get a key, so a progress window
            // that closes quickly is left alone.
            foreach (string janela in janelas.Intersect(antes))
            {
                Xdotool("key", "--window", janela, "Return");
                teclas++;
            }
            antes = janelas;
        }
        saida = leitura.Result;
        return lancador.ExitCode;
    }

    private static string Xdotool(params string[] args)
    {
        using Process xdotool = Process.Start(new ProcessStartInfo("xdotool", args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Returns only stdout, which for search holds one window id per line.
        return xdotool.StandardOutput.ReadToEnd();
    }
}
