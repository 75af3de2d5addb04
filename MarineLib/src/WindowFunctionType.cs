namespace MarineLib {
    /// <summary>
    /// Shading window applied across the scan lines (see ShadeCtrl).
    /// </summary>
    public enum WindowFunctionType {
        Rectangular,
        Hamming,
        Triangle
    }
}
