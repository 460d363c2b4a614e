/*
 * Value record pairing one Path with a Paths array; equality compares the array by reference, not
 * by contents.
 */
namespace VCCApp.Models;

public record struct FileSystemPickerResponse (string Path, string[] Paths);
