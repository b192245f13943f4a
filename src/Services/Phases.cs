namespace SolviLin.Launcher.Services;

/// <summary>Tahap client game di bilah main (lihat <see cref="GameClient"/>).</summary>
public enum ClientPhase { Checking, Updating, NeedsInstall, Ready, Error, Offline }

/// <summary>Status server dari <see cref="Api.PingAsync"/>.</summary>
public enum ServerState { Online, Offline, Maintenance, Unknown }
