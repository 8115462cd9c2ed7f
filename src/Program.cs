using System.Windows.Forms;

namespace Stadia { }
