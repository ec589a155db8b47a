/*
 * Holds the worker count, the optional cutoff date and the work folder. Callers can take a shallow
 * copy of these settings or clamp the worker count into range.
 */
using System;

namespace telretia.Modules.DocumentEditHistory {
	/// <summary>
	/// Настройки накопительного сбора истории изменений документов.
	/// </summary>
	internal sealed class DocumentEditHistoryCollectorSettings {
		internal const int MinInstances = 1;
		internal const int MaxInstances = 32;

		public int Instances { get; set; } = 16;
		public DateTime? OldestDate { get; set; }
		public string WorkFolder { get; set; }

		internal DocumentEditHistoryCollectorSettings Copy() {
			return (DocumentEditHistoryCollectorSettings)MemberwiseClone();
		}

		internal void ClampInstances() {
			// Clamps Instances into 1..32, so 40 becomes 32 and 0 or any negative value becomes 1.
			Instances = Math.Max(
				MinInstances,
				Math.Min(MaxInstances, Instances));
		}
	}
}
