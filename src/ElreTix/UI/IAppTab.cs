/*
 * Describes a tab by its title, an integer order and a control factory.
 */
using System.Windows.Forms;

namespace ElreTix.UI;

public interface IAppTab
{
    string Title { get; }
    int Order { get; }
    Control CreateControl();
}
