/*
 * Declares eight sealed exception types in one namespace. Each type only passes its message to the
 * base Exception and adds no state of its own, so callers tell the failures apart by type alone.
 * None of these types is thrown or caught in the code shown here.
 */
using System;
namespace CreatorDesktop {
    internal sealed class ServerClockException : Exception { public ServerClockException(string message) : base(message) { } }
    internal sealed class JavaScriptException : Exception { public JavaScriptException(string message) : base(message) { } }
    internal sealed class License45Exception : Exception { public License45Exception(string message) : base(message) { } }
    internal sealed class LicenseDeviceException : Exception { public LicenseDeviceException(string message) : base(message) { } }
    internal sealed class LicenseServerBlockedException : Exception { public LicenseServerBlockedException(string message) : base(message) { } }
    internal sealed class TrustEnvelopeDecodeException : Exception { public TrustEnvelopeDecodeException(string message) : base(message) { } }
    internal sealed class TrustVerificationException : Exception { public TrustVerificationException(string message) : base(message) { } }
    internal sealed class TrustStateException : Exception { public TrustStateException(string message) : base(message) { } }
}
