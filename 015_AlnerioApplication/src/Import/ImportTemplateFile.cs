namespace Alnerio.Application.Import;

// The bytes the page downloads for the picked kind. FileName carries its own extension
// so the browser never has to guess.
public sealed record ImportTemplateFile(string FileName, byte[] Content);
