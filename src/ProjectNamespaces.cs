// Namespaces that files of the project import; their types live in RumbleFlightTrainer itself.
namespace RumbleFlightTrainer.Core { internal static class CoreNamespace { } }
namespace RumbleFlightTrainer.Domain { internal static class DomainNamespace { } }
namespace RumbleFlightTrainer.Probe { internal static class ProbeNamespace { } }
namespace FlightTrainer.Core { internal static class CoreNamespace { } }
namespace FighterFlightMath { internal static class FighterFlightMathNamespace { } }
