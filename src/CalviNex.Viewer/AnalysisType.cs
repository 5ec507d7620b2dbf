namespace CalviNex.Viewer
{
    /// <summary>분석 종류 (Waveform/XY-Plot/FFT)</summary>
    public enum AnalysisType { Waveform, XY, FFT }
}
