using Avalonia.Controls;

namespace ElneRel.Remote;

public partial class PanneauAide : UserControl {
}
