namespace TheBrain.Core;

/// <summary>How the desktop app was installed, which decides whether it can update itself.</summary>
public enum InstallerType { NotSupported, WindowsPortable, WindowsMsi, MacDmg, MacPkg, LinuxAppImage, LinuxDeb, LinuxRpm }
