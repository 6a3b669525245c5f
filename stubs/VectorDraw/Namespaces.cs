// Stand-in for the VectorDraw CAD engine: namespaces the program imports that hold no type of the stand-in.
namespace VectorDraw.Serialize { internal static class Marker { } }
namespace VectorDraw.Professional.ActionUtilities { internal static class Marker { } }
namespace VectorDraw.Professional.CmdObjects { internal static class Marker { } }
namespace VectorDraw.Professional.Control { internal static class Marker { } }
namespace VectorDraw.Professional.GlobalFunctions { internal static class Marker { } }
namespace VectorDraw.Professional.PropertyWindows.TreeView { internal static class Marker { } }
namespace VectorDraw.Professional.Utilities { internal static class Marker { } }
namespace VectorDraw.Professional.vdActions { internal static class Marker { } }
namespace VectorDraw.Professional.vdCommandLine { internal static class Marker { } }
namespace VectorDraw.Professional.vdCommands { internal static class Marker { } }
namespace VectorDraw.Professional.vdDatabase { internal static class Marker { } }
namespace VectorDraw.Professional.vdDefaults { internal static class Marker { } }
namespace VectorDraw.Professional.vdFiles { internal static class Marker { } }
namespace VectorDraw.Professional.vdPaletteTools { internal static class Marker { } }
namespace VectorDraw.Professional.vdSheetInfo { internal static class Marker { } }
namespace VectorDraw.Professional.vdToolPalette { internal static class Marker { } }
