namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    /// <summary>
    /// Second-order IIR filter. The factories compute raw coefficients, and the constructor divides
    /// them by a0, so Apply treats a0 as 1.
    /// </summary>
    public class BiQuadFilter
    {
        protected double a1;
        protected double a2;
        protected double b0;
        protected double b1;
        protected double b2;

        /// <summary>
        /// Q = 0.5 makes low- and highpass critically damped, with no resonance peak at fg. The
        /// field is shared by all instances.
        /// </summary>
        private static double Q = 0.5;

        public static BiQuadFilter GetLowpassFilter(double fg, double fsample)
        {
            // Normalized angular cutoff; fg must stay below fsample / 2. For example, fg 100 at
            // fsample 1000 gives w0 ≈ 0.628.
            double w0 = 2 * Math.PI * fg / fsample;

            double alpha = Math.Sin(w0) / (2 * Q);

            double b0_tmp = (1 - Math.Cos(w0)) / 2;
            double b1_tmp = 1 - Math.Cos(w0);
            double b2_tmp = (1 - Math.Cos(w0)) / 2;
            double a0 = 1 + alpha;
            double a1 = -2 * Math.Cos(w0);
            double a2 = 1 - alpha;

            return new BiQuadFilter(a0, a1, a2, b0_tmp, b1_tmp, b2_tmp);
        }

        public static BiQuadFilter GetHighpassFilter(double fg, double fsample)
        {
            double w0 = 2 * Math.PI * fg / fsample;

            double alpha = Math.Sin(w0) / (2 * Q);

            double b0_tmp = (1 + Math.Cos(w0)) / 2;
            double b1_tmp = -(1 + Math.Cos(w0));
            double b2_tmp = (1 + Math.Cos(w0)) / 2;
            double a0 = 1 + alpha;
            double a1 = -2 * Math.Cos(w0);
            double a2 = 1 - alpha;

            return new BiQuadFilter(a0, a1, a2, b0_tmp, b1_tmp, b2_tmp);
        }

        public static BiQuadFilter GetBandpassFilter(double fglow, double fghigh, double fsample)
        {
            // Bandwidth in octaves, e.g. 100 to 400 Hz gives 2. Abs tolerates swapped edges, but
            // fglow 0 makes the ratio infinite.
            var bw = Math.Abs(Math.Log2(fghigh / fglow));
            // Centre frequency is the geometric mean, e.g. sqrt(100 * 400) = 200.
            var fmid = Math.Sqrt(fglow * fghigh);
            var omega = 2 * Math.PI * fmid / fsample;
            // The omega / sin(omega) term compensates the bilinear warping. fmid at fsample / 2
            // gives sin(omega) = 0, a division by zero.
            var alpha = Math.Sin(omega) * Math.Sinh(Math.Log(2.0) / 2 * bw * omega / Math.Sin(omega));

            var b0 = alpha;
            var b1 = 0;
            var b2 = -alpha;
            var a0 = 1 + alpha;
            var a1 = -2 * Math.Cos(omega);
            var a2 = 1 - alpha;

            return new BiQuadFilter(a0, a1, a2, b0, b1, b2);
        }

        /// <summary>
        /// Uses the same bw, centre and alpha as the bandpass; only the numerator differs, which
        /// places the notch at fmid.
        /// </summary>
        public static BiQuadFilter GetBandstopFilter(double fglow, double fghigh, double fsample)
        {
            var bw = Math.Abs(Math.Log2(fghigh / fglow));
            var fmid = Math.Sqrt(fglow * fghigh);
            var omega = 2 * Math.PI * fmid / fsample;
            var alpha = Math.Sin(omega) * Math.Sinh(Math.Log(2.0) / 2 * bw * omega / Math.Sin(omega));

            var b0 = 1;
            var b1 = -2 * Math.Cos(omega);
            var b2 = 1;
            var a0 = 1 + alpha;
            var a1 = -2 * Math.Cos(omega);
            var a2 = 1 - alpha;

            return new BiQuadFilter(a0, a1, a2, b0, b1, b2);
        }

        // Konstruktor: Rohe Filter-Koeffizienten werden
        // entgegengenommen und normalisiert gespeichert.
        public BiQuadFilter(double a0, double a1, double a2,
            double b0, double b1, double b2)
        {
            // After dividing by a0, Apply needs no a0 term. a0 = 1 + alpha stays above 1 while
            // alpha is positive.
            this.a1 = a1 / a0;
            this.a2 = a2 / a0;
            this.b0 = b0 / a0;
            this.b1 = b1 / a0;
            this.b2 = b2 / a0;
        }

        // Berechnung der gefilterten Ausgangsdaten
        public double[] Apply(double[] input)
        {
            var output = new double[input.Length];

            // input und alle y-Werte in Ringpuffern halten
            var x = new RingBuff<double>(3, 0.0);
            // x holds the last three inputs and y the last two outputs; both start at zero.
            var y = new RingBuff<double>(2, 0.0);

            // The state starts from rest on every call, so the first outputs show the filter
            // settling.
            for (int i = 0; i < output.Length; i++)
            {
                x.Add(input[i]);

                // DSP-Algorithmus zur Berechnung des Filters:
                double ynew = b0 * x[0] + b1 * x[-1] + b2 * x[-2]
                    - a1 * y[0] - a2 * y[-1];

                // Each output is stored after it is computed, so in the next step y[0] and y[-1]
                // are y[n-1] and y[n-2].
                y.Add(output[i] = ynew);
            }

            return output;
        }

        /// <summary>
        /// Puffer mit beliebig vielen Werten.
        /// Neue Werte werden hinzugefügt, wenn der Puffer voll ist wird der älteste Wert überschrieben.
        /// </summary>
        private class RingBuff<T>
        {
            // Puffer:
            private T[] buff;
            private int length;

            // Zeigt auf den aktuellen Platz im Ringpuffer.
            private int pointerFirst = -1;



            // Konstruktor: hier kann die Länge des 
            // Puffers angegeben werden (beliebig viele Elemente sind Möglich).
            public RingBuff(int num, params T[] arg)
            {
                // Zero is rejected; a negative num passes this check and then throws in new
                // T[num].
                if ((length = num) == 0)
                {
                    throw new ArgumentException("RingBuff: Argument must not be 0.");
                }
                else
                {
                    buff = new T[num];

                    //der Parameter T[] arg kann mit Argumenten gefüllt werden, diese
                    //werden zyklisch in den Ringpuffer eingefügt.
                    if (arg.Length > 0)
                    {
                        for (int i = 0; i < num; i++)
                        {
                            buff[i] = arg[i % arg.Length];
                        }
                    }
                }
            }

            // Die übergebenen Werte werden an der nächsten
            // Position im Ringpuffer gespeichert.
            public void Add(T obj)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException("RingBuff: Argument must not be 0.");
                }

                // pointerFirst starts at -1, so the first Add writes slot 0.
                pointerFirst++;

                // Bei Überlauf wieder bei 0 beginnen:
                pointerFirst = pointerFirst % length;

                // Neuen Puffereintrag an die aktuelle
                // Position schreiben:
                buff[pointerFirst] = obj;
            }

            // Indexer um die im Puffer enthaltenen Werte
            // an beliebiger Stelle auslesen zu können.
            // Bsp: buff[-2] liefert den drittletzten im
            // Puffer gespeicherten Wert.
            public T this[int index]
            {
                get
                {
                    // Only offsets from -(length-1) to 0 work: one wrap is applied and positive
                    // offsets are not wrapped. With length 3 and pointerFirst 0, index -2 reads
                    // slot 1.
                    int i = pointerFirst + index;

                    if (i < 0)
                    {
                        i = length + i;
                    }
                    return buff[i];
                }

            }
        }
    }
}
