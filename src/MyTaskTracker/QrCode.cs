using QRCoder;

namespace MyTaskTracker
{
    public static class QrCode
    {
        /// <summary>
        /// Модули QR-кода [x, y] без поля вокруг (true — тёмный); null, если текст не кодируется.
        /// </summary>
        public static bool[,] Encode(string text)
        {
            try
            {
                using (QRCodeData data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M))
                {
                    // QRCoder кладёт вокруг кода поле в 4 модуля — PhoneDialog рисует своё.
                    const int quiet = 4;
                    int n = data.ModuleMatrix.Count - 2 * quiet;
                    bool[,] m = new bool[n, n];
                    for (int y = 0; y < n; y++)
                        for (int x = 0; x < n; x++)
                            m[x, y] = data.ModuleMatrix[y + quiet][x + quiet];
                    return m;
                }
            }
            catch { return null; }
        }
    }
}
