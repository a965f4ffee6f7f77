/*
 * Judges measured sizes against the registry. Evaluate compares one measurement's length, height
 * and width with its family reference using relative error against the reference's tolerance;
 * EvaluateSeries compares every measurement in a series with the first. Both build a Diagnosis
 * with a verdict, a rule tag and message text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneFen.Cortana
{
    /// <summary>Regla de tamano. Pura: medida + referencias -> diagnostico.
    /// La "misma energia, tamano distinto" es RELACIONAL: se detecta por diferencia entre
    /// las medidas de una misma serie, nunca por inspeccion de un solo arma.</summary>
    public static class SizeRule
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Relative error as a fraction of the reference: 1.05 measured against 1.00 gives 0.05.
        /// </summary>
        static float Rel(float measured, float reference) { return Math.Abs(measured - reference) / reference; }

        public static Diagnosis Evaluate(RuleRegistry reg, Measurement m)
        {
            var r = reg.Get(m.Family);
            // No reference gives a non-definitive Suspicion rather than a pass or a failure.
            if (r == null)
                return new Diagnosis { Verdict = Verdict.Suspicion, Rule = "sin-referencia", Definitive = false,
                    Text = string.Format(Inv, "No hay referencia registrada para la familia '{0}'; no puedo comparar.", m.Family) };

            float eL = Rel(m.LengthM, r.LengthM), eH = Rel(m.HeightM, r.HeightM), eW = Rel(m.WidthM, r.WidthM);
            // All three axes must be within tolerance, and an error equal to it still passes; with
            // tolerance 0.02 a 1.03 m length against 1.00 m fails.
            if (eL <= r.Tolerance && eH <= r.Tolerance && eW <= r.Tolerance)
                return new Diagnosis { Verdict = Verdict.Ok, Rule = "tamano-familia", Definitive = r.Status == RefStatus.Approved,
                    Text = string.Format(Inv, "{0} ({1}) mide {2:0.000}x{3:0.000}x{4:0.000} m: dentro de la referencia v{5}.",
                        m.Family, m.Instance, m.LengthM, m.HeightM, m.WidthM, r.Version) };

            string tag = r.Status == RefStatus.Approved ? "referencia aprobada" : "referencia de PRUEBA (aun no aprobada por Ixtetro)";
            // Any axis out of tolerance is Confirmed; the status only changes the wording and
            // whether the result is definitive.
            return new Diagnosis { Verdict = Verdict.Confirmed, Rule = "tamano-familia", Definitive = r.Status == RefStatus.Approved,
                Text = string.Format(Inv,
                    "{0} ({1}, mech {2}, lado {3}, escena {4}) mide {5:0.000}x{6:0.000}x{7:0.000} m (largo x alto x ancho, ejes propios) y difiere de la {8} {9:0.000}x{10:0.000}x{11:0.000} m v{12}. " +
                    "Medicion: {13}",
                    m.Family, m.Instance, m.Mech, m.Side, m.Scene, m.LengthM, m.HeightM, m.WidthM, tag, r.LengthM, r.HeightM, r.WidthM, r.Version, m.Evidence) };
        }

        /// <summary>La regla relacional: todas las energias de una serie deben medir
        /// lo mismo que la primera, dentro de la tolerancia de su familia.</summary>
        public static Diagnosis EvaluateSeries(RuleRegistry reg, IList<Measurement> series)
        {
            if (series == null || series.Count < 2)
                return new Diagnosis { Verdict = Verdict.Suspicion, Rule = "serie-identica", Text = "Serie insuficiente para comparar." };
            var first = series[0];
            // The first item's family sets the tolerance for the whole series, falling back to
            // 0.02 without a reference.
            float tol = reg.Get(first.Family) != null ? reg.Get(first.Family).Tolerance : 0.02f;
            // The first item matches itself; the loop stops at the first mismatch, e.g. lengths
            // 1.00, 1.01, 1.03 with 0.02 tolerance report the third.
            foreach (var m in series)
            {
                if (Rel(m.LengthM, first.LengthM) > tol || Rel(m.HeightM, first.HeightM) > tol || Rel(m.WidthM, first.WidthM) > tol)
                    return new Diagnosis { Verdict = Verdict.Confirmed, Rule = "serie-identica", Definitive = false,
                        Text = string.Format(Inv,
                            "La serie {0} no conserva el tamano: energia {1} mide {2:0.000}x{3:0.000}x{4:0.000} m y energia {5} mide {6:0.000}x{7:0.000}x{8:0.000} m.",
                            first.Family, first.Energy, first.LengthM, first.HeightM, first.WidthM, m.Energy, m.LengthM, m.HeightM, m.WidthM) };
            }
            return new Diagnosis { Verdict = Verdict.Ok, Rule = "serie-identica", Text = "Todas las energias de " + first.Family + " miden lo mismo." };
        }
    }

}
