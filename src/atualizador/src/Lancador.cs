/*
 * Makes sure a per-version folder under local application data holds the unpacked embedded app.zip
 * plus a marker file matching the current signature, then starts the packaged executable from
 * there. Main checks the folder with Pronta. If the folder is not ready, Main runs the Preparando
 * window, which calls Descompactar on a background thread and feeds percentages to a progress bar.
 * The marker is written inside a temporary folder before that folder is promoted, so an extraction
 * that fails before the marker is written leaves no matching marker and the next launch extracts
 * again. After the child process starts, other app-* folders are removed on a best-effort basis.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Primeira execução: lê o pacote embutido (app.zip) em
/// %LOCALAPPDATA%\ClaroSuporte\app-<versão> e mostra uma janelinha de progresso.
/// Todas as seguintes: verifica a pasta e abre o programa direto — nada na tela.
/// Para atualizar, basta trocar o pacote dentro deste executável: a assinatura
/// muda, apaga o que está aí e prepara de novo.
/// </summary>
internal static class Lancador
{
    private const string EXECUTAVEL = "NordaTix.exe";
    private const string MARCA = ".pronto";

    /// <summary>
    /// Root that holds every app-&lt;version&gt; folder and the temporary extraction folders.
    /// </summary>
    private static string Base
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NordaTix");
        }
    }

    /// <summary>
    /// Text written to and compared with the marker file; with the current constants it is
    /// "2.6.18|147080523", so changing either the version or the package size makes an existing
    /// folder count as not ready.
    /// </summary>
    private static string Assinatura
    {
        get { return Versao.NUMERO + "|" + Versao.TAMANHO_PACOTE; }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string pasta = Path.Combine(Base, "app-" + Versao.NUMERO);
        string exe = Path.Combine(pasta, EXECUTAVEL);

        if (!Pronta(pasta, exe))
        {
            Application.EnableVisualStyles();
            Preparando janela = new Preparando(pasta);
            // Run blocks until the window closes, and the window only allows that after extraction
            // has finished or failed, so Erro is final here.
            Application.Run(janela);
            if (janela.Erro != null)
            {
                MessageBox.Show(
                    "Não foi possível preparar o NordaTix.\n\n" + janela.Erro.Message,
                    "NordaTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        // Each argument goes through Aspas and they are joined with spaces; UseShellExecute must
        // be false for the EnvironmentVariables change below to apply to the child.
        ProcessStartInfo info = new ProcessStartInfo(
            exe, string.Join(" ", args.Select(Aspas)));
        info.UseShellExecute = false;
        info.WorkingDirectory = pasta;
        info.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
        Process.Start(info);

        // Runs right after Process.Start without waiting for the child; the current folder is
        // excluded by name.
        ApagarAntigas(pasta);
        return 0;
    }

    private static bool Pronta(string pasta, string exe)
    {
        try
        {
            // Any exception, such as a missing marker file, counts as not ready; the marker text
            // is trimmed before it is compared with Assinatura.
            return File.Exists(exe)
                && File.ReadAllText(Path.Combine(pasta, MARCA)).Trim() == Assinatura;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extrai em pasta temporária e só então "promove": se algo der certo pela
    /// metade fica um arquivo de marca ausente e a próxima abertura refaz tudo.
    /// </summary>
    public static void Descompactar(string pasta, Action<int> progresso)
    {
        Directory.CreateDirectory(Base);
        // The process id in the name keeps two launchers extracting at once from sharing a temp
        // folder; a leftover with the same name is wiped first.
        string temp = pasta + ".tmp" + Process.GetCurrentProcess().Id;
        if (Directory.Exists(temp))
        {
            Directory.Delete(temp, true);
        }
        Directory.CreateDirectory(temp);

        // The trailing separator makes the prefix check reject sibling paths whose names merely
        // begin with the temp folder's name.
        string raiz = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
        using (Stream fluxo = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
        using (ZipArchive zip = new ZipArchive(fluxo, ZipArchiveMode.Read))
        {
            int total = zip.Entries.Count;
            int feitas = 0;
            foreach (ZipArchiveEntry entrada in zip.Entries)
            {
                string destino = Path.GetFullPath(Path.Combine(temp, entrada.FullName));
                if (!destino.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // não deixa o pacote escapar da pasta (caminho com ..)
                }
                // Names ending in a slash are directory entries with no data to extract.
                if (entrada.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(destino);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    entrada.ExtractToFile(destino, true);
                }
                // Counts skipped entries too; with 3 entries it reports 33, 66 and 100, and an
                // empty archive reports nothing.
                progresso((++feitas) * 100 / total);
            }
        }
        File.WriteAllText(Path.Combine(temp, MARCA), Assinatura);

        // O .pronto é sempre escrito; se não der pra renomear a pasta (OneDrive,
        // antivírus segurando um arquivo), copia por cima do que já existe.
        if (Directory.Exists(pasta))
        {
            try
            {
                Directory.Delete(pasta, true);
            }
            catch
            {
                // resolvido mais abaixo copiando os arquivos por cima
            }
        }
        // Checked again because the delete above may have failed partway; temp files then
        // overwrite those in place, while files present only in the old folder remain.
        if (Directory.Exists(pasta))
        {
            foreach (string arquivo in Directory.GetFiles(temp, "*", SearchOption.AllDirectories))
            {
                // Strips the temp prefix to get the path relative to temp, then re-roots it under
                // pasta.
                string alvo = Path.Combine(pasta, arquivo.Substring(raiz.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(alvo));
                File.Copy(arquivo, alvo, true);
            }
            Directory.Delete(temp, true);
        }
        else
        {
            Directory.Move(temp, pasta);
        }
    }

    private static void ApagarAntigas(string atual)
    {
        try
        {
            // The pattern also matches leftover app-<version>.tmp<pid> folders, so those are
            // removed as well.
            foreach (string pasta in Directory.GetDirectories(Base, "app-*"))
            {
                if (!string.Equals(pasta, atual, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Directory.Delete(pasta, true);
                    }
                    catch
                    {
                        // talvez ainda esteja em uso — fica para a próxima vez
                    }
                }
            }
        }
        catch
        {
            // nunca atrapalha a abertura do programa
        }
    }

    private static string Aspas(string arg)
    {
        // Wraps arguments containing a space or double quote in quotes and backslash-escapes inner
        // quotes: a b becomes "a b" and x"y becomes "x\"y"; other arguments pass unchanged.
        return (arg.IndexOf(' ') >= 0 || arg.IndexOf('"') >= 0)
            ? "\"" + arg.Replace("\"", "\\\"") + "\""
            : arg;
    }
}

/// <summary>
/// Progress window that owns the extraction: it starts the worker when first shown, refuses to
/// close until the worker is done, and exposes any exception in Erro.
/// </summary>
internal class Preparando : Form
{
    public Exception Erro;
    private bool terminou;
    /// <summary>
    /// Starts at -1 so the first percentage is always posted; repeated values skip a UI call.
    /// </summary>
    private int ultimo = -1;
    private readonly ProgressBar barra;

    public Preparando(string pasta)
    {
        Text = "NordaTix";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(380, 96);
        BackColor = Color.White;
        Padding = new Padding(18, 16, 18, 18);
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // sem ícone, segue o baile
        }

        Label rotulo = new Label();
        rotulo.Text = "Preparando o NordaTix...\nSó na primeira vez: as próximas abrem direto.";
        rotulo.Font = new Font("Segoe UI", 10F);
        rotulo.ForeColor = Color.FromArgb(18, 59, 145);
        rotulo.Dock = DockStyle.Fill;

        barra = new ProgressBar();
        barra.Dock = DockStyle.Bottom;
        barra.Height = 18;
        barra.Maximum = 100;

        Controls.Add(rotulo);
        Controls.Add(barra);
        // Cancels every close until terminou is set on the UI thread, which happens just before
        // the worker's own Close.
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (!terminou)
            {
                e.Cancel = true;
            }
        };
        Shown += delegate
        {
            // Background thread keeps the message loop painting; BeginInvoke marshals each update
            // onto the UI thread, whose handle exists because the form is already shown.
            new Thread(delegate()
            {
                try
                {
                    Lancador.Descompactar(pasta, delegate(int p)
                    {
                        if (p != ultimo)
                        {
                            ultimo = p;
                            BeginInvoke(new Action(delegate { barra.Value = p; }));
                        }
                    });
                }
                catch (Exception erro)
                {
                    // Stored rather than rethrown; the window still closes and Main reports it.
                    Erro = erro;
                }
                BeginInvoke(new Action(delegate
                {
                    terminou = true;
                    Close();
                }));
            }) { IsBackground = true }.Start();
        };
    }
}
