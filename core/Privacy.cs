using System;
using System.Text.RegularExpressions;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Core.Privacy;

/// <summary>Cambia la carpeta del usuario por %USERPROFILE%, para que su nombre no salga en los textos.</summary>
public sealed class PathAnonymizer
{
    private readonly string _profile;

    private PathAnonymizer(string profile) => _profile = profile.TrimEnd('\\', '/');

    public static PathAnonymizer ForCurrentUser(KnownFolders folders) => new(folders.UserProfile);

    public string AnonymizeText(string text) =>
        _profile.Length == 0 ? text : text.Replace(_profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
}

/// <summary>La línea de órdenes de Minecraft lleva el token de sesión del jugador: se tapa su valor.</summary>
public static class CommandLineRedactor
{
    private static readonly Regex Secret =
        new(@"(--(?:accessToken|uuid|xuid|clientId)[\s=]+)(""[^""]*""|\S+)", RegexOptions.IgnoreCase);

    public static string RedactInline(string text) => Secret.Replace(text, "$1***");
}
