/*
 * Declares the operating-system facts the scan reads, namely the user profile folder, OS
 * description and running processes, behind records and interfaces, so the core works with any
 * provider.
 */
using System.Collections.Generic;

namespace CalraRex.Scanner.Core.Platform;

/// <summary>Lo que el análisis necesita del sistema operativo.</summary>
public sealed record PlatformServices(KnownFolders Folders, ISystemInfoProvider SystemInfo, IProcessProvider Processes);

public sealed record KnownFolders(string UserProfile);

public interface ISystemInfoProvider { SystemInfo Get(); }

public sealed record SystemInfo(string OsDescription, bool Is64Bit);

public interface IProcessProvider { IReadOnlyList<ProcessInfo> List(); }

public sealed record ProcessInfo(int Id, string Name, string? Path, string? CommandLine);
