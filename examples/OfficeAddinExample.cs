// Example: the Office add-in's part. The add-in, loaded by Word, Outlook or PowerPoint, hands the
// control the Office objects (here NetOffice's, from the stand-in in stubs/NetOffice) and drives it
// from its ribbon and task pane.
using System;
using System.Reactive.Subjects;
using Velderix.Addin;
using Velderix.OfficeAddin.Control;
using Velderix.OfficeAddin.Helpers;

namespace Velderix.Examples
{
    public class OfficeAddinExample : IOfficeApplicationInfo, IOfficeWindow
    {
        private readonly Subject<OfficeSelection> _selectionChanged = new Subject<OfficeSelection>();

        public bool IsWord => true;
        public bool IsOutlook => false;
        public bool IsPowerPoint => false;
        public bool IsOffice2010OrLater => true;
        public long WMSenderId { private get; set; }
        public bool IsActiveWindowAvailable => true;
        public DocumentEndSearchType DocumentEndSearchType => DocumentEndSearchType.Any;

        /// <summary>
        /// Called on Office's UI thread when the user opens the task pane in a Word window.
        /// </summary>
        public Container OpenPane(NetOffice.WordApi.Document document)
        {
            var pane = new Container(new HostApplicationEvents(_selectionChanged), new OfficeDocument(document), this, this);
            pane.Command(AddInRibbonCommands.Show);
            pane.OnVisibilityChanged(true);
            return pane;
        }

        /// <summary>
        /// Word's WindowSelectionChange event, passed on to the pane.
        /// </summary>
        public void OnWindowSelectionChange(NetOffice.WordApi.Selection selection)
        {
            _selectionChanged.OnNext(new OfficeSelection(selection));
        }
    }
}
