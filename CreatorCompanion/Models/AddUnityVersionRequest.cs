/*
 * Pairs the unityPath and unityVersion strings in one positional record struct with value
 * equality.
 */
namespace VCCApp.Models;

public record struct AddUnityVersionRequest(string unityPath, string unityVersion);
