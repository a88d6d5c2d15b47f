namespace Lorbenia.Installer.ViewModels;

/// <summary>The wizard's steps, in order: Back steps down, and the index is the step shown in the sidebar.</summary>
public enum Phase { Welcome, License, Options, Ready, Install, Finish }
