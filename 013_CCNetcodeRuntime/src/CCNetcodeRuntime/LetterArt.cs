namespace CCNetcodeRuntime
{
    // The control-point tablet letter A, base64 PNG (a blank placeholder here).
    internal static class LetterArt
    {
        internal const string TabletA = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=";
    }
}
