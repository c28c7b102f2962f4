/*
 * Prints an AEX archive's image count and records, extracting each image into the output folder
 * under its stored name.
 */
using System;
using System.IO;
using AexReader;

// Usage: dotnet run --project example -- <archive.aex> <output folder>
string archive = args[0], folder = args[1];
Directory.CreateDirectory(folder);

Console.WriteLine($"{AexProcessor.GetImageCount(archive)} images");
var records = AexProcessor.GetImageRecordList(archive);
// ExtractImage counts images from 1, so the list entry is index - 1.
for (int index = 1; index <= records.Count; index++)
{
    ImageRecord record = records[index - 1];
    Console.WriteLine($"{record.Index}: {record.Name} ({record.SizeInBytes} bytes packaged)");
    AexProcessor.ExtractImage(archive, index, Path.Combine(folder, record.Name));
}
