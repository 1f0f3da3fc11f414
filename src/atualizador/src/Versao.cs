/// <summary>
/// Número da versão e tamanho do pacote embutido. O tamanho vira assinatura
/// da pasta já preparada, por isso é importante que um pacote novo tenha
/// versão nova OU tamanho novo.
/// </summary>
internal static class Versao
{
    public const string NUMERO = "2.6.18";
    /// <summary>
    /// Joined with NUMERO into the signature stored in the .pronto file.
    /// </summary>
    public const long TAMANHO_PACOTE = 147080523;
}
