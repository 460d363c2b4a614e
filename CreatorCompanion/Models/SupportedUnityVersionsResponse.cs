/*
 * Bundles supported version strings with a recommended version and changeset; copies share one
 * list.
 */
using System.Collections.Generic;

namespace VCCApp.Models;

public record struct SupportedUnityVersionsResponse(
    List<string> supported,
    string recommended,
    string recommendedChangeset);
