/*
 * An empty Windows Forms form: no members beyond what Form supplies.
 */
using System.Windows.Forms;

namespace tiMngr
{
    public class AlertsForm : Form
    {
    }
}
