using VulcanShared.Models;

namespace VulcanShared.Services;

public interface IFileTypeAccessor
{
    List<FileTypeInfo> GetKnownFileTypes();
}
