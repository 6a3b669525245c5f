// Namespaces the code imports whose types it no longer uses (the same compilation, so declaring them is enough).
namespace Activatar { }
namespace HostServices.ApplicationSettings { }
namespace HostServices.Possl { }
namespace bririzoLibrary { }
namespace bririzoMsrmnts { }
namespace bririzoSystemLib { }
namespace flexCelMisc { }
namespace ILVSLib.SimpleFileIni { }
