/*
 * Compile-time constants: version string, license server address and base64 server public key.
 */
using System;

internal static class BuildInfo
{
    public const string Version = "2.1.0";
    public const string ServerUrl = "https://license.example";
    public const string ServerPublicKey = "Q24UA1aJGqEVALmKimLbyESWh+xQDzxU4oF0L7yZO5o=";
}
