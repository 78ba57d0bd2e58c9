// TEMPORARY skeleton (issue 6): replace with real types, then delete this file.
using System; using System.Threading; using System.Windows.Forms;
namespace DorroLix {
interface ITokenTransport {}
sealed class ClientForm : Form { public ClientForm(string directory, EventWaitHandle open, EventWaitHandle exitIfIdle) {} }
}
