/*
 * Carries one snapshot of the collector's progress: state flags, step timing, counters, running
 * and last timings, and a list of per-worker entries. Copy is a MemberwiseClone, so the copy and
 * its source share the same Workers list object and the same worker instances.
 */
using System;
using System.Collections.Generic;

namespace telretia.Modules.DocumentEditHistory {
	internal sealed class DocumentEditHistoryCollectorStatus {
		public bool Loading { get; set; }
		public string Error { get; set; }
		public bool Started { get; set; }
		public bool Finished { get; set; }
		public int Version { get; set; }
		public string StepKey { get; set; }
		public DateTime StepStartedUtc { get; set; }
		public DateTime StartedUtc { get; set; }
		public DateTime NextCheckUtc { get; set; }
		public int Pool { get; set; }
		public TimeSpan? RecentAverage { get; set; }
		public int Collected { get; set; }
		public int Downloaded { get; set; }
		public int Failed { get; set; }
		public TimeSpan DownloadTotal { get; set; }
		public TimeSpan CaptureTotal { get; set; }
		public TimeSpan StartTotal { get; set; }
		/// <summary>
		/// These are nullable, unlike the running totals above, so an unset last timing stays
		/// distinct from a zero one.
		/// </summary>
		public TimeSpan? LastDownload { get; set; }
		public TimeSpan? LastCapture { get; set; }
		public TimeSpan? LastStart { get; set; }
		public int Starts { get; set; }
		public int TotalTargets { get; set; }
		public int TotalCollected { get; set; }
		public int TotalSkipped { get; set; }
		public int InProgress { get; set; }
		public int Latest { get; set; }
		public string LastVersion { get; set; }
		public string Database { get; set; }
		public string Folder { get; set; }
		/// <summary>
		/// The list is typed as read-only, but its DocumentEditHistoryCollectorWorker entries have
		/// public setters and can still be changed.
		/// </summary>
		public IReadOnlyList<DocumentEditHistoryCollectorWorker> Workers { get; set; }

		internal DocumentEditHistoryCollectorStatus Copy() {
			return (DocumentEditHistoryCollectorStatus)MemberwiseClone();
		}
	}

	/// <summary>
	/// Holds the state of one worker process: its id, readiness, version, and the step it is on
	/// with that step's UTC start time.
	/// </summary>
	internal sealed class DocumentEditHistoryCollectorWorker {
		public int ProcessId { get; set; }
		public bool Ready { get; set; }
		public int Version { get; set; }
		public string StepKey { get; set; }
		public DateTime StepStartedUtc { get; set; }
	}
}
