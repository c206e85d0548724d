/*
 * Maps each chart data point to a numbered threshold and supplies that threshold's label and
 * color.
 */
namespace ZenteVex.Report
{
	using System.Drawing;

	public interface IThresholdFilter
	{
		string[] GetLabels();
		int GetThresholdCount();
		int GetThresholdID(ChartDataPoint theDataPoint);
		string GetThresholdLabel(int theID);
		Color GetThresholdColor(int theID);
		Color[] GetColors();
	}
}
