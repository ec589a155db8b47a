/*
 * Builds the tree nodes for the diagnosis window. Each node rolls the worst state of itself and of
 * all its checks and children up into SummaryState. A node subscribes to PropertyChanged on every
 * node currently in Checks or Children and recomputes when one of their summaries changes. A
 * change deep in the tree therefore notifies each level above it whose summary moves.
 * CreateReference makes a copy whose State follows the original's summary, and DiagnosticResult
 * holds a fixed state, detail and optional remedy.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace telretia.Modules.DudeWheresMyElement
{
    public sealed class DiagnosticNode : INotifyPropertyChanged
    {
        public string Title { get; set; }
        public long? ElementId { get; set; }
        private DiagnosticState _state, _summaryState;
        private string _detail, _remedy;
        private bool _isSelected, _isExpanded;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Nodes currently subscribed to; kept so that nodes removed from Checks or Children can be
        /// unsubscribed.
        /// </summary>
        private HashSet<DiagnosticNode> _observed = new HashSet<DiagnosticNode>();

        public ObservableCollection<DiagnosticNode> Children { get; } = new ObservableCollection<DiagnosticNode>();
        public ObservableCollection<DiagnosticNode> Checks { get; } = new ObservableCollection<DiagnosticNode>();
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; Changed(); }
        }
        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; Changed(); }
        }

        /// <summary>
        /// Its notification is raised from ContentChanged, since the property itself has no setter.
        /// </summary>
        public bool HasContent => Children.Count > 0 || Checks.Count > 0;

        public DiagnosticState State
        {
            get => _state;
            set
            {
                // Equal values are ignored. A real change notifies State, then recomputes
                // SummaryState, which notifies separately only if it moves.
                if (_state == value) return;
                _state = value;
                Changed();
                UpdateSummary();
            }
        }

        public DiagnosticState SummaryState => _summaryState;
        public string Detail { get => _detail; set { _detail = value; Changed(); } }
        public string Remedy { get => _remedy; set { _remedy = value; Changed(); } }

        /// <summary>
        /// Any add, remove or replace in either collection resynchronises the subscriptions and the
        /// summary.
        /// </summary>
        public DiagnosticNode()
        {
            Children.CollectionChanged += (_, __) => ContentChanged();
            Checks.CollectionChanged += (_, __) => ContentChanged();
        }

        /// <summary>
        /// The copy has no checks or children, so its SummaryState equals its State. The handler
        /// below keeps that State equal to this node's SummaryState.
        /// </summary>
        internal DiagnosticNode CreateReference(string detail)
        {
            DiagnosticNode reference = new DiagnosticNode
            {
                Title = Title,
                ElementId = ElementId,
                Detail = detail,
                State = SummaryState,
            };
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SummaryState))
                    reference.State = SummaryState;
            };
            return reference;
        }

        private void ContentChanged()
        {
            // Building one set from both collections means a node held in both is subscribed once,
            // and it is unsubscribed only after it leaves both.
            HashSet<DiagnosticNode> current = new HashSet<DiagnosticNode>(Checks.Concat(Children));
            foreach (DiagnosticNode child in _observed.Except(current))
                child.PropertyChanged -= OnNestedChanged;
            foreach (DiagnosticNode child in current.Except(_observed))
                child.PropertyChanged += OnNestedChanged;
            _observed = current;
            Changed(nameof(HasContent));
            UpdateSummary();
        }

        private void OnNestedChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SummaryState))
                UpdateSummary();
        }

        private void UpdateSummary()
        {
            // Example: State Pass with checks Hint and Fail scores 1, 3 and 5, so SummaryState
            // becomes Fail. Only a strictly higher score replaces the current value, and states
            // not listed in Severity score 0, so they never override.
            DiagnosticState derived = State;
            foreach (DiagnosticNode child in Checks.Concat(Children))
            {
                if (Severity(child.SummaryState) > Severity(derived))
                    derived = child.SummaryState;
            }
            // Notifying only on a real change stops parents from recomputing when nothing moved.
            if (_summaryState == derived) return;
            _summaryState = derived;
            Changed(nameof(SummaryState));
        }

        private static int Severity(DiagnosticState state)
        {
            switch (state)
            {
                case DiagnosticState.Fail: return 5;
                case DiagnosticState.Error: return 4;
                case DiagnosticState.Hint: return 3;
                case DiagnosticState.Pending: return 2;
                case DiagnosticState.Pass: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// With no argument, the caller's member name is used, which is why the property setters
        /// call Changed() bare.
        /// </summary>
        private void Changed([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One check's outcome; all values are set once in the constructor.
    /// </summary>
    internal sealed class DiagnosticResult
    {
        internal DiagnosticState State { get; }
        internal string Detail { get; }
        internal string Remedy { get; }
        internal DiagnosticResult(DiagnosticState state, string detail, string remedy = null)
        {
            State = state;
            Detail = detail;
            Remedy = remedy;
        }
    }
}
