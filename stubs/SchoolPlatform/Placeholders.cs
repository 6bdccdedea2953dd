// Stand-in for namespaces of the school platform's libraries that the plug-in names only in
// using directives: one empty type each, so that the namespace exists.
namespace clBLL.Mapping { internal static class NamespacePlaceholder { } }
namespace clBLL.nCustomTypeManagement { internal static class NamespacePlaceholder { } }
namespace clBLL.nDataImport { internal static class NamespacePlaceholder { } }
namespace clBLL.nEducation { internal static class NamespacePlaceholder { } }
namespace clBLL.nEducation.nSimplifiedWorkflow { internal static class NamespacePlaceholder { } }
namespace clBLL.nImage { internal static class NamespacePlaceholder { } }
namespace clBLL.nSchool { internal static class NamespacePlaceholder { } }
namespace clEnum.Sync { internal static class NamespacePlaceholder { } }
namespace clEnum.nCommon { internal static class NamespacePlaceholder { } }
namespace clEnum.emTree { internal static class NamespacePlaceholder { } }
