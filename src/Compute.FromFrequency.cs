namespace CalibrationApplication
{
    unsafe partial class Compute
    {
        /// <summary>
        /// Reference oscillator of the three PLLs, in hertz.
        /// </summary>
        const double REFERENCE_FREQUENCY = 100e6;

        /// <summary>
        /// Modulus of the fractional-N dividers; the fractions are in units of 1/FRACTIONAL_MODULUS.
        /// </summary>
        const uint FRACTIONAL_MODULUS = 1000;

        /// <summary>
        /// Reference dividers: R1 is 4 for normal boards (5 on old ones), the LO's R2A is always 1.
        /// </summary>
        const uint R1_NORMAL_BOARD = 4;
        const uint R2_LO = 1;
        const uint R2A_LO = 1;
        const uint R3_NORMAL_BOARD = 4;

        /// <summary>
        /// Oscillator ranges, in hertz, that the VT DAC tables interpolate.
        /// </summary>
        const double FOSC1_BOTTOM_HZ = 1500e6;
        const double FOSC2_BOTTOM_HZ = 1000e6;
        const uint MAX_DIVIDER = 4096;

        /// <summary>
        /// Fills one point of the frequency list from its frequency (hertz): the dividers,
        /// oscillators, N words and fractions, pre-steer DACs, gains and mode bits.
        /// </summary>
        private void ComputeFromFrequency(double StartFrequency, double StopFrequency, double dFrequency, ComputedSettingsStruct* pSettings, ushort Direction, uint MeasurementType)
        {
            uint D1, D2, D3;
            double dFOSC1, dFOSC2, dFOSC3;
            uint N1W, N1F, N2W, N2F, N3W, N3F;
            uint VT1DAC, VT2DAC, VT3DAC;
            uint G1, G2, G3;

            pSettings->Frequency = (long)dFrequency;
            pSettings->Direction = Direction;
            pSettings->MobiusMode = (ushort)MeasurementType;

            ComputeModeSettings(StartFrequency, StopFrequency, dFrequency, MeasurementType, &pSettings->myModeInfo);
            pSettings->myModeInfo.ENABLE_SampleHoldLine = (byte)((dFrequency < m_dSH_EnableLimit * MHZ) ? 1 : 0);

            // Source PLL 1 and LO PLL 2
            D1 = ComputeDivider(dFrequency, FOSC1_BOTTOM_HZ);
            dFOSC1 = (double)D1 / 2 * dFrequency;
            ComputePLLGainAndPreSteerDAC((uint)(dFOSC1 / MHZ), &VT1DAC, R1_NORMAL_BOARD, &G1);
            ComputeNWandNF(FRACTIONAL_MODULUS, dFOSC1 / (REFERENCE_FREQUENCY / R1_NORMAL_BOARD), &N1W, &N1F);

            D2 = ComputeDivider(dFrequency, FOSC2_BOTTOM_HZ);
            dFOSC2 = (double)D2 / 2 * dFrequency;
            ComputeLOPLLGainAndPresteerDAC((uint)(dFOSC2 / MHZ), &VT2DAC, &G2);
            ComputeNWandNF(FRACTIONAL_MODULUS, dFOSC2 / (REFERENCE_FREQUENCY / R2_LO), &N2W, &N2F);

            // Second source PLL; no offset oscillator is mixed in before its divider.
            ComputeSecondDividerOutput(dFrequency, 0, &dFOSC3, &D3);
            ComputePLL2GainAndPreSteerDAC((uint)(dFOSC3 / MHZ), &VT3DAC, R3_NORMAL_BOARD, &G3);
            ComputeNWandNF(FRACTIONAL_MODULUS, dFOSC3 / (REFERENCE_FREQUENCY / R3_NORMAL_BOARD), &N3W, &N3F);

            pSettings->R1 = R1_NORMAL_BOARD;
            pSettings->R2 = R2_LO;
            pSettings->R3 = R3_NORMAL_BOARD;
            pSettings->R2A = R2A_LO;

            pSettings->D1 = D1;
            pSettings->D2 = D2;
            pSettings->D3 = D3;
            pSettings->N1W = N1W;
            pSettings->N2W = N2W;
            pSettings->N3W = N3W;
            pSettings->N1F = N1F;
            pSettings->N2F = N2F;
            pSettings->N3F = N3F;
            pSettings->D1F = FRACTIONAL_MODULUS;
            pSettings->D2F = FRACTIONAL_MODULUS;
            pSettings->D3F = FRACTIONAL_MODULUS;
            pSettings->VT1DAC = VT1DAC;
            pSettings->VT2DAC = VT2DAC;
            pSettings->VT3DAC = VT3DAC;
            pSettings->G1 = G1;
            pSettings->G2 = G2;
            pSettings->G3 = G3;
        }//ComputeFromFrequency

        /// <summary>
        /// The smallest power of two D (at most MAX_DIVIDER) that puts D / 2 x frequency at or
        /// above the oscillator's bottom, so that the oscillator spans bottom to twice bottom.
        /// </summary>
        private uint ComputeDivider(double dFrequency, double dOscillatorBottom)
        {
            uint D = 1;
            while (D < MAX_DIVIDER && (double)D / 2 * dFrequency < dOscillatorBottom)
            {
                D *= 2;
            }
            return D;
        }//ComputeDivider
    }//Class Compute
}
