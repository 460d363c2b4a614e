/*
 * Holds a single LiteDB ObjectId in a positional record struct with value equality.
 */
using LiteDB;

namespace VCCApp.Models;

public record struct BackupProjectRequest(ObjectId id);
