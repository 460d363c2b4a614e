/*
 * Value record holding one string id; two requests with the same id compare equal.
 */
namespace VCCApp.Models;

public record struct CloseSpawnedProcessRequest(string id);
