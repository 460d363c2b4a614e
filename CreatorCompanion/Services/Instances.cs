/*
 * Keeps one global, mutable map from string keys to Process objects.
 */
using System.Diagnostics;

namespace VCCApp.Services;

public static class Instances
{
    public static Dictionary<string, Process> SpawnedProcesses = new();
}
