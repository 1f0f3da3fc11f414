// Substituto do programa NordaTix (o aplicativo de verdade, em Electron, não está neste
// repositório). Só mostra a pasta em que foi aberto, cada argumento recebido numa linha
// e o valor de ELECTRON_RUN_AS_NODE (vazio quando não existe), e sai com 0.
using System;
using System.IO;

internal static class NordaTix
{
    private static int Main(string[] args)
    {
        Console.WriteLine(Directory.GetCurrentDirectory());
        foreach (string arg in args)
        {
            Console.WriteLine(arg);
        }
        Console.WriteLine("ELECTRON_RUN_AS_NODE=" + Environment.GetEnvironmentVariable("ELECTRON_RUN_AS_NODE"));
        return 0;
    }
}
