namespace WebAuthn.Net; internal static class Placeholder { }
