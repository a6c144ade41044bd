using System;
using Velderix.OfficeAddin.Helpers;

namespace Velderix.Addin {
    /// <summary>
    /// What the Office add-in tells the control about its host program.
    /// </summary>
    public interface IOfficeApplicationInfo {
        /// <summary>
        /// Exactly one of IsWord, IsOutlook and IsPowerPoint is true.
        /// </summary>
        bool IsWord { get; }
        bool IsOutlook { get; }
        bool IsPowerPoint { get; }

        /// <summary>
        /// Word 2010 and later group edits into one undo step.
        /// </summary>
        bool IsOffice2010OrLater { get; }
    }

    /// <summary>
    /// The Office window that holds the control's task pane.
    /// </summary>
    public interface IOfficeWindow {
        /// <summary>
        /// The control's sender id, so the add-in ignores the control's own broadcasts.
        /// </summary>
        long WMSenderId { set; }

        /// <summary>
        /// Whether the document's ActiveWindow may be used (not for an Outlook inspector that is
        /// not active).
        /// </summary>
        bool IsActiveWindowAvailable { get; }

        /// <summary>
        /// How the end of the new text of an Outlook reply or forward is found.
        /// </summary>
        DocumentEndSearchType DocumentEndSearchType { get; }
    }

    public enum AddInRibbonCommands {
        Show,
        Settings,
        Correct
    }

    /// <summary>
    /// The document the task pane works on: a Word document (or an Outlook item's editor), or a
    /// PowerPoint presentation.
    /// </summary>
    public class OfficeDocument {
        public OfficeDocument(NetOffice.WordApi.Document document) {
            AsWordDocument = document;
        }

        public OfficeDocument(NetOffice.PowerPointApi.Presentation presentation) {
            AsPowerPointPresentation = presentation;
        }

        public NetOffice.WordApi.Document AsWordDocument { get; }

        public NetOffice.PowerPointApi.Presentation AsPowerPointPresentation { get; }
    }

    /// <summary>
    /// A selection change in a window of the host program.
    /// </summary>
    public class OfficeSelection {
        public OfficeSelection(NetOffice.WordApi.Selection selection) {
            AsWordDocumentSelection = selection;
        }

        public OfficeSelection(NetOffice.PowerPointApi.Selection selection) {
            AsPowerPointPresentationSelection = selection;
        }

        public bool IsPowerPoint => AsPowerPointPresentationSelection != null;

        public NetOffice.WordApi.Selection AsWordDocumentSelection { get; }

        public NetOffice.PowerPointApi.Selection AsPowerPointPresentationSelection { get; }
    }

    /// <summary>
    /// The host program's events the control follows, as the add-in hands them in.
    /// </summary>
    public class HostApplicationEvents {
        public HostApplicationEvents(IObservable<OfficeSelection> windowSelectionChanged) {
            WindowSelectionChanged = windowSelectionChanged;
        }

        public IObservable<OfficeSelection> WindowSelectionChanged { get; }
    }
}
