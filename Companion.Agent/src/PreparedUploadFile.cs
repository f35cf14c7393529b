/*
 * Pairs an upload request with the full path of its file.
 */
namespace Companion.Agent;

public sealed record PreparedUploadFile(UploadRequest Request, string FullPath);
