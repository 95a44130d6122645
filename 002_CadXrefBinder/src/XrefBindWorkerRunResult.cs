/*
 * What XrefBindExternalJobRunner hands back: the outcome of one worker run, and one progress
 * report (stage and detail) read from the worker's status file while it runs.
 */
namespace CadXrefBinder
{
    internal sealed class XrefBindWorkerRunResult
    {
        public bool Success { get; set; }

        public int ExitCode { get; set; }

        public string WorkerName { get; set; } = string.Empty;

        public string OutputPath { get; set; } = string.Empty;

        public string LogPath { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;
    }

    internal sealed class XrefBindWorkerProgress
    {
        public string Stage { get; set; } = string.Empty;

        public string Detail { get; set; } = string.Empty;
    }
}
