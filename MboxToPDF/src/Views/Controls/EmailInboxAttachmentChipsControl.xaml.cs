/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace MboxToPDF.Views.Controls
{
    /// <summary>
    /// Interaction logic for EmailInboxAttachmentChipsControl.xaml
    /// </summary>
    public partial class EmailInboxAttachmentChipsControl : UserControl
    {
        public EmailInboxAttachmentChipsControl()
        {
            InitializeComponent();
        }
    }
}
