using NetOffice.OfficeApi.Enums;
using NetOffice.WordApi.Enums;

namespace Velderix.OfficeAddin.Control {
    public partial class Container {
        /// <summary>
        /// The document can't be edited: a protected or read-only Word document (an Outlook
        /// message in the reading pane is protected), or a read-only presentation.
        /// </summary>
        private bool IsProtected => IsPowerPoint
            ? Presentation?.ReadOnly == MsoTriState.msoTrue
            : Document != null && (Document.ProtectionType != WdProtectionType.wdNoProtection || Document.ReadOnly);
    }
}
