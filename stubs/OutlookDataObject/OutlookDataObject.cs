// Stand-in for the data object that reads mail attachments dragged or copied from Outlook, which is not
// served here. It hands on the formats the Windows clipboard gives; the attachments' names
// ("FileGroupDescriptorW") and contents ("FileContents") need the COM clipboard of Windows and Outlook,
// so here they are whatever the clipboard holds under those names.
using System.Windows.Forms;

namespace Microsoft.Office.Outlook
{
    public class OutlookDataObject
    {
        private readonly IDataObject _data;

        public OutlookDataObject(IDataObject data) { _data = data; }

        public object GetData(string format) => _data?.GetData(format);
    }
}
