/*
 * Value record holding one string id; two requests are equal when their ids match.
 */
namespace VCCApp.Models;

public record struct GetProjectByIdRequest(string id);
