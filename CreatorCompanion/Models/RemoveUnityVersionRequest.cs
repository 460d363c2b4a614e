/*
 * Carries the LiteDB ObjectId that identifies which Unity version entry to remove.
 */
using LiteDB;

namespace VCCApp.Models;

public record struct RemoveUnityVersionRequest(ObjectId id);
