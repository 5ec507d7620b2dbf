namespace CalviNex.Viewer.Views;

public partial class FftAnalysisView
{
}
