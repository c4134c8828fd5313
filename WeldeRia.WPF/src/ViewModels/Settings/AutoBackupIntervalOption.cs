namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>One entry of the "copy every" dropdown: the hours it stands for, and the words the owner
/// reads.</summary>
public sealed record AutoBackupIntervalOption(int Hours, string Display);
