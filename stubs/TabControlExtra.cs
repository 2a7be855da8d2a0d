// Stand-in for TradeWright.UI.Forms' TabControlExtra, which cannot be had here: a plain TabControl.
namespace TradeWright.UI.Forms
{
    public class TabControlExtra : System.Windows.Forms.TabControl
    {
    }
}
