using Venus;

namespace Deku.Services;

/// <summary>Finds the strings files of the desktop app: they ship with it under Resources/Strings.</summary>
public class DekuLocalizerHelper : ILocalizerHelper
{
}
