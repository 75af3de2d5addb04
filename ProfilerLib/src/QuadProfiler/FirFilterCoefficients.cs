/*
 * Keeps four fixed 128-tap FIR coefficient tables, one per channel property, and converts them in
 * place into unsigned 16-bit words. The constructor writes the same literal fractions every time,
 * so each new instance starts unscaled. The getters expose the live arrays, so whatever Scale has
 * done is what any reader sees. Scale overwrites the fractions with whole numbers and always works
 * on whatever the tables currently hold: a second call multiplies the already converted words
 * again, and only a new instance restores the fractions.
 */
using System;

namespace ProfilerLib.QuadProfiler
{
    /// <summary>
    /// Instances are mutable: Scale rewrites the very arrays the constructor built, and no step
    /// copies them, so one instance is one set of coefficients in one state, either fractional or
    /// converted.
    /// </summary>
    public class FirFilterCoefficients
    {
        /// <summary>
        /// Each table holds exactly 128 entries after construction. Scale's loops use the literal
        /// 128 rather than Length, so a shorter table would make Scale throw
        /// IndexOutOfRangeException and a longer one would leave its tail entries unconverted.
        /// </summary>
        private double[] channel1p8MHz;
        private double[] channel1p9MHz;
        private double[] channel2p0MHz;
        private double[] channel2p1MHz;

        /// <summary>
        /// Each getter returns the field's array reference, not a copy, so writes through the
        /// returned array change this instance's table, and values read after Scale are the
        /// converted words rather than the fractions.
        /// </summary>
        public double[] Channel1p8MHz => channel1p8MHz;
        public double[] Channel1p9MHz => channel1p9MHz;
        public double[] Channel2p0MHz => channel2p0MHz;
        /// <summary>
        /// There are no setters, so a table can only be swapped by building a new instance, though
        /// its contents stay writable through these getters and through Scale.
        /// </summary>
        public double[] Channel2p1MHz => channel2p1MHz;

        /// <summary>
        /// Allocates all four tables and assigns all 512 coefficients one element at a time; the
        /// values stay as fractional doubles until Scale converts them.
        /// </summary>
        public FirFilterCoefficients()
        {
            // The taps are laid out symmetrically: element i equals element 127 - i. Editing a tap
            // without editing its mirror breaks that symmetry, which in an FIR filter is what
            // gives linear phase.
            channel1p8MHz = new double[128];
            channel1p8MHz[0] = 0.000211634;
            channel1p8MHz[1] = -0.002405524;
            channel1p8MHz[2] = 0.000719484;
            channel1p8MHz[3] = 0.000275168;
            channel1p8MHz[4] = -0.001516872;
            channel1p8MHz[5] = 0.00182311;
            channel1p8MHz[6] = -0.000681222;
            channel1p8MHz[7] = -0.001331968;
            channel1p8MHz[8] = 0.002746911;
            channel1p8MHz[9] = -0.0022386;
            channel1p8MHz[10] = -0.000216468;
            channel1p8MHz[11] = 0.00302782;
            channel1p8MHz[12] = -0.003972107;
            channel1p8MHz[13] = 0.001905371;
            channel1p8MHz[14] = 0.00208162;
            channel1p8MHz[15] = -0.005133402;
            channel1p8MHz[16] = 0.004637394;
            channel1p8MHz[17] = -0.000384724;
            channel1p8MHz[18] = -0.004858273;
            channel1p8MHz[19] = 0.007092768;
            channel1p8MHz[20] = -0.004098378;
            channel1p8MHz[21] = -0.00253081;
            channel1p8MHz[22] = 0.008103447;
            channel1p8MHz[23] = -0.008116839;
            channel1p8MHz[24] = 0.001837618;
            channel1p8MHz[25] = 0.006637786;
            channel1p8MHz[26] = -0.010997268;
            channel1p8MHz[27] = 0.007388798;
            channel1p8MHz[28] = 0.002292061;
            channel1p8MHz[29] = -0.011240405;
            channel1p8MHz[30] = 0.012502702;
            channel1p8MHz[31] = -0.004346066;
            channel1p8MHz[32] = -0.007887714;
            channel1p8MHz[33] = 0.015229631;
            channel1p8MHz[34] = -0.011651625;
            channel1p8MHz[35] = -0.001048724;
            channel1p8MHz[36] = 0.013967802;
            channel1p8MHz[37] = -0.017330608;
            channel1p8MHz[38] = 0.007881719;
            channel1p8MHz[39] = 0.008153941;
            channel1p8MHz[40] = -0.019133375;
            channel1p8MHz[41] = 0.016464616;
            channel1p8MHz[42] = -0.001310896;
            channel1p8MHz[43] = -0.015690766;
            channel1p8MHz[44] = 0.021907491;
            channel1p8MHz[45] = -0.012120841;
            channel1p8MHz[46] = -0.007158211;
            channel1p8MHz[47] = 0.021999709;
            channel1p8MHz[48] = -0.021157134;
            channel1p8MHz[49] = 0.004607981;
            channel1p8MHz[50] = 0.015967691;
            channel1p8MHz[51] = -0.025459993;
            channel1p8MHz[52] = 0.016473216;
            channel1p8MHz[53] = 0.004912713;
            channel1p8MHz[54] = -0.023253903;
            channel1p8MHz[55] = 0.024949738;
            channel1p8MHz[56] = -0.008373919;
            channel1p8MHz[57] = -0.014651277;
            channel1p8MHz[58] = 0.027328636;
            channel1p8MHz[59] = -0.020204279;
            channel1p8MHz[60] = -0.001749883;
            channel1p8MHz[61] = 0.022619611;
            channel1p8MHz[62] = -0.027147641;
            // Indices 63 and 64 are the two centre taps; with an even count of 128 there is no
            // single middle tap, so the centre value appears twice.
            channel1p8MHz[63] = 0.011948532;
            // From here to index 127 the values repeat indices 63 down to 0 in reverse order.
            channel1p8MHz[64] = 0.011948532;
            channel1p8MHz[65] = -0.027147641;
            channel1p8MHz[66] = 0.022619611;
            channel1p8MHz[67] = -0.001749883;
            channel1p8MHz[68] = -0.020204279;
            channel1p8MHz[69] = 0.027328636;
            channel1p8MHz[70] = -0.014651277;
            channel1p8MHz[71] = -0.008373919;
            channel1p8MHz[72] = 0.024949738;
            channel1p8MHz[73] = -0.023253903;
            channel1p8MHz[74] = 0.004912713;
            channel1p8MHz[75] = 0.016473216;
            channel1p8MHz[76] = -0.025459993;
            channel1p8MHz[77] = 0.015967691;
            channel1p8MHz[78] = 0.004607981;
            channel1p8MHz[79] = -0.021157134;
            channel1p8MHz[80] = 0.021999709;
            channel1p8MHz[81] = -0.007158211;
            channel1p8MHz[82] = -0.012120841;
            channel1p8MHz[83] = 0.021907491;
            channel1p8MHz[84] = -0.015690766;
            channel1p8MHz[85] = -0.001310896;
            channel1p8MHz[86] = 0.016464616;
            channel1p8MHz[87] = -0.019133375;
            channel1p8MHz[88] = 0.008153941;
            channel1p8MHz[89] = 0.007881719;
            channel1p8MHz[90] = -0.017330608;
            channel1p8MHz[91] = 0.013967802;
            channel1p8MHz[92] = -0.001048724;
            channel1p8MHz[93] = -0.011651625;
            channel1p8MHz[94] = 0.015229631;
            channel1p8MHz[95] = -0.007887714;
            channel1p8MHz[96] = -0.004346066;
            channel1p8MHz[97] = 0.012502702;
            channel1p8MHz[98] = -0.011240405;
            channel1p8MHz[99] = 0.002292061;
            channel1p8MHz[100] = 0.007388798;
            channel1p8MHz[101] = -0.010997268;
            channel1p8MHz[102] = 0.006637786;
            channel1p8MHz[103] = 0.001837618;
            channel1p8MHz[104] = -0.008116839;
            channel1p8MHz[105] = 0.008103447;
            channel1p8MHz[106] = -0.00253081;
            channel1p8MHz[107] = -0.004098378;
            channel1p8MHz[108] = 0.007092768;
            channel1p8MHz[109] = -0.004858273;
            channel1p8MHz[110] = -0.000384724;
            channel1p8MHz[111] = 0.004637394;
            channel1p8MHz[112] = -0.005133402;
            channel1p8MHz[113] = 0.00208162;
            channel1p8MHz[114] = 0.001905371;
            channel1p8MHz[115] = -0.003972107;
            channel1p8MHz[116] = 0.00302782;
            channel1p8MHz[117] = -0.000216468;
            channel1p8MHz[118] = -0.0022386;
            channel1p8MHz[119] = 0.002746911;
            channel1p8MHz[120] = -0.001331968;
            channel1p8MHz[121] = -0.000681222;
            channel1p8MHz[122] = 0.00182311;
            channel1p8MHz[123] = -0.001516872;
            channel1p8MHz[124] = 0.000275168;
            channel1p8MHz[125] = 0.000719484;
            channel1p8MHz[126] = -0.002405524;
            // The last tap equals the first, closing the mirror; a table must be filled through
            // index 127 because Scale reads all 128 positions.
            channel1p8MHz[127] = 0.000211634;

            // The second table follows the same 128-entry, mirror-symmetric layout as the first.
            channel1p9MHz = new double[128];
            channel1p9MHz[0] = 0.001564989;
            channel1p9MHz[1] = 0.000663454;
            channel1p9MHz[2] = -0.001309671;
            channel1p9MHz[3] = 0.001770933;
            channel1p9MHz[4] = -0.001516334;
            channel1p9MHz[5] = 0.000394203;
            channel1p9MHz[6] = 0.001176852;
            channel1p9MHz[7] = -0.00234674;
            channel1p9MHz[8] = 0.002292589;
            channel1p9MHz[9] = -0.00076773;
            channel1p9MHz[10] = -0.001601395;
            channel1p9MHz[11] = 0.003519433;
            channel1p9MHz[12] = -0.003700419;
            channel1p9MHz[13] = 0.001678726;
            channel1p9MHz[14] = 0.001739315;
            channel1p9MHz[15] = -0.004737479;
            channel1p9MHz[16] = 0.005428976;
            channel1p9MHz[17] = -0.003003238;
            channel1p9MHz[18] = -0.001598756;
            channel1p9MHz[19] = 0.005974721;
            channel1p9MHz[20] = -0.007488686;
            channel1p9MHz[21] = 0.004824965;
            channel1p9MHz[22] = 0.001032883;
            channel1p9MHz[23] = -0.007071635;
            channel1p9MHz[24] = 0.009773424;
            channel1p9MHz[25] = -0.007138749;
            // 5.8061e-05 is exponent notation for 0.000058061 and is mirrored at index 101.
            channel1p9MHz[26] = 5.8061e-05;
            channel1p9MHz[27] = 0.007869263;
            channel1p9MHz[28] = -0.012140574;
            channel1p9MHz[29] = 0.009890375;
            channel1p9MHz[30] = -0.00174047;
            channel1p9MHz[31] = -0.008205798;
            channel1p9MHz[32] = 0.014407387;
            channel1p9MHz[33] = -0.012964703;
            channel1p9MHz[34] = 0.004026268;
            channel1p9MHz[35] = 0.007942569;
            channel1p9MHz[36] = -0.016370717;
            channel1p9MHz[37] = 0.016190575;
            channel1p9MHz[38] = -0.006861986;
            channel1p9MHz[39] = -0.006984317;
            channel1p9MHz[40] = 0.017828174;
            channel1p9MHz[41] = -0.019354641;
            channel1p9MHz[42] = 0.010127135;
            channel1p9MHz[43] = 0.005297114;
            channel1p9MHz[44] = -0.018603211;
            channel1p9MHz[45] = 0.022219995;
            channel1p9MHz[46] = -0.013638955;
            channel1p9MHz[47] = -0.002919276;
            channel1p9MHz[48] = 0.018568748;
            channel1p9MHz[49] = -0.024552676;
            channel1p9MHz[50] = 0.017168094;
            // -3.6007e-05 is -0.000036007, one of the smallest taps here, mirrored at index 76.
            channel1p9MHz[51] = -3.6007e-05;
            channel1p9MHz[52] = -0.017665257;
            channel1p9MHz[53] = 0.026147309;
            channel1p9MHz[54] = -0.02046115;
            channel1p9MHz[55] = 0.003388209;
            channel1p9MHz[56] = 0.015912132;
            channel1p9MHz[57] = -0.026852464;
            channel1p9MHz[58] = 0.023266725;
            channel1p9MHz[59] = -0.006906569;
            channel1p9MHz[60] = -0.013410479;
            channel1p9MHz[61] = 0.026589726;
            channel1p9MHz[62] = -0.025364487;
            channel1p9MHz[63] = 0.010332898;
            // Equal inputs round equally, so Scale maps both centre taps to the same word; with a
            // scale product of 32768, 0.010332898 gives 338.59, which rounds to 339.
            channel1p9MHz[64] = 0.010332898;
            channel1p9MHz[65] = -0.025364487;
            channel1p9MHz[66] = 0.026589726;
            channel1p9MHz[67] = -0.013410479;
            channel1p9MHz[68] = -0.006906569;
            channel1p9MHz[69] = 0.023266725;
            channel1p9MHz[70] = -0.026852464;
            channel1p9MHz[71] = 0.015912132;
            channel1p9MHz[72] = 0.003388209;
            channel1p9MHz[73] = -0.02046115;
            channel1p9MHz[74] = 0.026147309;
            channel1p9MHz[75] = -0.017665257;
            channel1p9MHz[76] = -3.6007e-05;
            channel1p9MHz[77] = 0.017168094;
            channel1p9MHz[78] = -0.024552676;
            channel1p9MHz[79] = 0.018568748;
            channel1p9MHz[80] = -0.002919276;
            channel1p9MHz[81] = -0.013638955;
            channel1p9MHz[82] = 0.022219995;
            channel1p9MHz[83] = -0.018603211;
            channel1p9MHz[84] = 0.005297114;
            channel1p9MHz[85] = 0.010127135;
            channel1p9MHz[86] = -0.019354641;
            channel1p9MHz[87] = 0.017828174;
            channel1p9MHz[88] = -0.006984317;
            channel1p9MHz[89] = -0.006861986;
            channel1p9MHz[90] = 0.016190575;
            channel1p9MHz[91] = -0.016370717;
            channel1p9MHz[92] = 0.007942569;
            channel1p9MHz[93] = 0.004026268;
            channel1p9MHz[94] = -0.012964703;
            channel1p9MHz[95] = 0.014407387;
            channel1p9MHz[96] = -0.008205798;
            channel1p9MHz[97] = -0.00174047;
            channel1p9MHz[98] = 0.009890375;
            channel1p9MHz[99] = -0.012140574;
            channel1p9MHz[100] = 0.007869263;
            channel1p9MHz[101] = 5.8061e-05;
            channel1p9MHz[102] = -0.007138749;
            channel1p9MHz[103] = 0.009773424;
            channel1p9MHz[104] = -0.007071635;
            channel1p9MHz[105] = 0.001032883;
            channel1p9MHz[106] = 0.004824965;
            channel1p9MHz[107] = -0.007488686;
            channel1p9MHz[108] = 0.005974721;
            channel1p9MHz[109] = -0.001598756;
            channel1p9MHz[110] = -0.003003238;
            channel1p9MHz[111] = 0.005428976;
            channel1p9MHz[112] = -0.004737479;
            channel1p9MHz[113] = 0.001739315;
            channel1p9MHz[114] = 0.001678726;
            channel1p9MHz[115] = -0.003700419;
            channel1p9MHz[116] = 0.003519433;
            channel1p9MHz[117] = -0.001601395;
            channel1p9MHz[118] = -0.00076773;
            channel1p9MHz[119] = 0.002292589;
            channel1p9MHz[120] = -0.00234674;
            channel1p9MHz[121] = 0.001176852;
            channel1p9MHz[122] = 0.000394203;
            channel1p9MHz[123] = -0.001516334;
            channel1p9MHz[124] = 0.001770933;
            channel1p9MHz[125] = -0.001309671;
            channel1p9MHz[126] = 0.000663454;
            channel1p9MHz[127] = 0.001564989;

            // The third table uses the same layout and holds the largest-magnitude tap of all four
            // tables.
            channel2p0MHz = new double[128];
            channel2p0MHz[0] = -0.000506546;
            channel2p0MHz[1] = 0.002424355;
            channel2p0MHz[2] = -0.000799639;
            channel2p0MHz[3] = 0.000534373;
            channel2p0MHz[4] = 0.000563027;
            channel2p0MHz[5] = -0.00161376;
            channel2p0MHz[6] = 0.002247133;
            channel2p0MHz[7] = -0.002031813;
            channel2p0MHz[8] = 0.000860174;
            channel2p0MHz[9] = 0.000968104;
            channel2p0MHz[10] = -0.002783953;
            channel2p0MHz[11] = 0.003779324;
            channel2p0MHz[12] = -0.00334595;
            channel2p0MHz[13] = 0.001389558;
            channel2p0MHz[14] = 0.001529567;
            channel2p0MHz[15] = -0.0043261;
            channel2p0MHz[16] = 0.005777222;
            channel2p0MHz[17] = -0.005035896;
            channel2p0MHz[18] = 0.00206213;
            channel2p0MHz[19] = 0.002232353;
            channel2p0MHz[20] = -0.006234051;
            channel2p0MHz[21] = 0.008219666;
            channel2p0MHz[22] = -0.007077696;
            channel2p0MHz[23] = 0.002865678;
            channel2p0MHz[24] = 0.003061243;
            channel2p0MHz[25] = -0.008460275;
            channel2p0MHz[26] = 0.011037981;
            channel2p0MHz[27] = -0.009407819;
            channel2p0MHz[28] = 0.003773015;
            channel2p0MHz[29] = 0.003985889;
            channel2p0MHz[30] = -0.010917298;
            channel2p0MHz[31] = 0.014114726;
            channel2p0MHz[32] = -0.011924099;
            channel2p0MHz[33] = 0.0047424;
            channel2p0MHz[34] = 0.004961658;
            channel2p0MHz[35] = -0.013481893;
            channel2p0MHz[36] = 0.017290243;
            channel2p0MHz[37] = -0.014491529;
            channel2p0MHz[38] = 0.005720264;
            channel2p0MHz[39] = 0.005932838;
            channel2p0MHz[40] = -0.016004596;
            channel2p0MHz[41] = 0.020374751;
            channel2p0MHz[42] = -0.016953114;
            channel2p0MHz[43] = 0.006645746;
            channel2p0MHz[44] = 0.006837867;
            channel2p0MHz[45] = -0.018321822;
            channel2p0MHz[46] = 0.023164708;
            channel2p0MHz[47] = -0.019144036;
            channel2p0MHz[48] = 0.007455791;
            channel2p0MHz[49] = 0.007613929;
            channel2p0MHz[50] = -0.020271813;
            channel2p0MHz[51] = 0.025463651;
            channel2p0MHz[52] = -0.020908238;
            channel2p0MHz[53] = 0.008092383;
            channel2p0MHz[54] = 0.008205092;
            channel2p0MHz[55] = -0.021711801;
            channel2p0MHz[56] = 0.027101554;
            channel2p0MHz[57] = -0.022114544;
            channel2p0MHz[58] = 0.00850775;
            channel2p0MHz[59] = 0.008566265;
            channel2p0MHz[60] = -0.022532575;
            // 0.027953509, mirrored at index 66, is the largest magnitude across the four tables,
            // so it bounds every converted word: with a scale product of 32768 it becomes 915.98,
            // rounded to 916.
            channel2p0MHz[61] = 0.027953509;
            channel2p0MHz[62] = -0.02267035;
            channel2p0MHz[63] = 0.008669778;
            channel2p0MHz[64] = 0.008669778;
            channel2p0MHz[65] = -0.02267035;
            channel2p0MHz[66] = 0.027953509;
            channel2p0MHz[67] = -0.022532575;
            channel2p0MHz[68] = 0.008566265;
            channel2p0MHz[69] = 0.00850775;
            channel2p0MHz[70] = -0.022114544;
            channel2p0MHz[71] = 0.027101554;
            channel2p0MHz[72] = -0.021711801;
            channel2p0MHz[73] = 0.008205092;
            channel2p0MHz[74] = 0.008092383;
            channel2p0MHz[75] = -0.020908238;
            channel2p0MHz[76] = 0.025463651;
            channel2p0MHz[77] = -0.020271813;
            channel2p0MHz[78] = 0.007613929;
            channel2p0MHz[79] = 0.007455791;
            channel2p0MHz[80] = -0.019144036;
            channel2p0MHz[81] = 0.023164708;
            channel2p0MHz[82] = -0.018321822;
            channel2p0MHz[83] = 0.006837867;
            channel2p0MHz[84] = 0.006645746;
            channel2p0MHz[85] = -0.016953114;
            channel2p0MHz[86] = 0.020374751;
            channel2p0MHz[87] = -0.016004596;
            channel2p0MHz[88] = 0.005932838;
            channel2p0MHz[89] = 0.005720264;
            channel2p0MHz[90] = -0.014491529;
            channel2p0MHz[91] = 0.017290243;
            channel2p0MHz[92] = -0.013481893;
            channel2p0MHz[93] = 0.004961658;
            channel2p0MHz[94] = 0.0047424;
            channel2p0MHz[95] = -0.011924099;
            channel2p0MHz[96] = 0.014114726;
            channel2p0MHz[97] = -0.010917298;
            channel2p0MHz[98] = 0.003985889;
            channel2p0MHz[99] = 0.003773015;
            channel2p0MHz[100] = -0.009407819;
            channel2p0MHz[101] = 0.011037981;
            channel2p0MHz[102] = -0.008460275;
            channel2p0MHz[103] = 0.003061243;
            channel2p0MHz[104] = 0.002865678;
            channel2p0MHz[105] = -0.007077696;
            channel2p0MHz[106] = 0.008219666;
            channel2p0MHz[107] = -0.006234051;
            channel2p0MHz[108] = 0.002232353;
            channel2p0MHz[109] = 0.00206213;
            channel2p0MHz[110] = -0.005035896;
            channel2p0MHz[111] = 0.005777222;
            channel2p0MHz[112] = -0.0043261;
            channel2p0MHz[113] = 0.001529567;
            channel2p0MHz[114] = 0.001389558;
            channel2p0MHz[115] = -0.00334595;
            channel2p0MHz[116] = 0.003779324;
            channel2p0MHz[117] = -0.002783953;
            channel2p0MHz[118] = 0.000968104;
            channel2p0MHz[119] = 0.000860174;
            channel2p0MHz[120] = -0.002031813;
            channel2p0MHz[121] = 0.002247133;
            channel2p0MHz[122] = -0.00161376;
            channel2p0MHz[123] = 0.000563027;
            channel2p0MHz[124] = 0.000534373;
            channel2p0MHz[125] = -0.000799639;
            channel2p0MHz[126] = 0.002424355;
            channel2p0MHz[127] = -0.000506546;

            // The fourth table again has 128 entries with element i equal to element 127 - i.
            channel2p1MHz = new double[128];
            channel2p1MHz[0] = -0.001681443;
            channel2p1MHz[1] = -0.000512486;
            channel2p1MHz[2] = 0.000918442;
            channel2p1MHz[3] = -0.001417755;
            channel2p1MHz[4] = 0.00178824;
            channel2p1MHz[5] = -0.001814993;
            channel2p1MHz[6] = 0.001356267;
            channel2p1MHz[7] = -0.000403047;
            channel2p1MHz[8] = -0.000889945;
            channel2p1MHz[9] = 0.002219027;
            channel2p1MHz[10] = -0.003196782;
            channel2p1MHz[11] = 0.003456889;
            channel2p1MHz[12] = -0.002772801;
            channel2p1MHz[13] = 0.001155068;
            channel2p1MHz[14] = 0.001106685;
            channel2p1MHz[15] = -0.003479728;
            channel2p1MHz[16] = 0.005304334;
            channel2p1MHz[17] = -0.005967104;
            channel2p1MHz[18] = 0.005088601;
            channel2p1MHz[19] = -0.002670654;
            channel2p1MHz[20] = -0.000846717;
            channel2p1MHz[21] = 0.004647364;
            channel2p1MHz[22] = -0.007720404;
            channel2p1MHz[23] = 0.00912051;
            channel2p1MHz[24] = -0.008244457;
            channel2p1MHz[25] = 0.005044187;
            channel2p1MHz[26] = -0.000107625;
            channel2p1MHz[27] = -0.005430646;
            channel2p1MHz[28] = 0.010142753;
            channel2p1MHz[29] = -0.012670846;
            channel2p1MHz[30] = 0.012109026;
            channel2p1MHz[31] = -0.00829794;
            channel2p1MHz[32] = 0.001940884;
            channel2p1MHz[33] = 0.005507282;
            channel2p1MHz[34] = -0.012168177;
            channel2p1MHz[35] = 0.0162129;
            channel2p1MHz[36] = -0.016360303;
            channel2p1MHz[37] = 0.01226645;
            channel2p1MHz[38] = -0.00468847;
            channel2p1MHz[39] = -0.004637937;
            channel2p1MHz[40] = 0.013394361;
            channel2p1MHz[41] = -0.019259658;
            channel2p1MHz[42] = 0.02052747;
            channel2p1MHz[43] = -0.016596891;
            channel2p1MHz[44] = 0.008195541;
            channel2p1MHz[45] = 0.00273995;
            channel2p1MHz[46] = -0.013512116;
            channel2p1MHz[47] = 0.021335944;
            channel2p1MHz[48] = -0.024066943;
            channel2p1MHz[49] = 0.02079143;
            channel2p1MHz[50] = -0.012115924;
            // 6.6715e-05 is 0.000066715, mirrored at index 76.
            channel2p1MHz[51] = 6.6715e-05;
            channel2p1MHz[52] = 0.012388327;
            channel2p1MHz[53] = -0.022082413;
            channel2p1MHz[54] = 0.026468193;
            channel2p1MHz[55] = -0.024293551;
            channel2p1MHz[56] = 0.015962038;
            channel2p1MHz[57] = -0.003462729;
            channel2p1MHz[58] = -0.010111019;
            channel2p1MHz[59] = 0.021341082;
            channel2p1MHz[60] = -0.027360648;
            channel2p1MHz[61] = 0.026598607;
            channel2p1MHz[62] = -0.019196138;
            channel2p1MHz[63] = 0.00698303;
            // Centre pair of the fourth table; with a scale product of 32768, 0.00698303 gives
            // 228.82, which rounds to 229.
            channel2p1MHz[64] = 0.00698303;
            channel2p1MHz[65] = -0.019196138;
            channel2p1MHz[66] = 0.026598607;
            channel2p1MHz[67] = -0.027360648;
            channel2p1MHz[68] = 0.021341082;
            channel2p1MHz[69] = -0.010111019;
            channel2p1MHz[70] = -0.003462729;
            channel2p1MHz[71] = 0.015962038;
            channel2p1MHz[72] = -0.024293551;
            channel2p1MHz[73] = 0.026468193;
            channel2p1MHz[74] = -0.022082413;
            channel2p1MHz[75] = 0.012388327;
            channel2p1MHz[76] = 6.6715e-05;
            channel2p1MHz[77] = -0.012115924;
            channel2p1MHz[78] = 0.02079143;
            channel2p1MHz[79] = -0.024066943;
            channel2p1MHz[80] = 0.021335944;
            channel2p1MHz[81] = -0.013512116;
            channel2p1MHz[82] = 0.00273995;
            channel2p1MHz[83] = 0.008195541;
            channel2p1MHz[84] = -0.016596891;
            channel2p1MHz[85] = 0.02052747;
            channel2p1MHz[86] = -0.019259658;
            channel2p1MHz[87] = 0.013394361;
            channel2p1MHz[88] = -0.004637937;
            channel2p1MHz[89] = -0.00468847;
            channel2p1MHz[90] = 0.01226645;
            channel2p1MHz[91] = -0.016360303;
            channel2p1MHz[92] = 0.0162129;
            channel2p1MHz[93] = -0.012168177;
            channel2p1MHz[94] = 0.005507282;
            channel2p1MHz[95] = 0.001940884;
            channel2p1MHz[96] = -0.00829794;
            channel2p1MHz[97] = 0.012109026;
            channel2p1MHz[98] = -0.012670846;
            channel2p1MHz[99] = 0.010142753;
            channel2p1MHz[100] = -0.005430646;
            channel2p1MHz[101] = -0.000107625;
            channel2p1MHz[102] = 0.005044187;
            channel2p1MHz[103] = -0.008244457;
            channel2p1MHz[104] = 0.00912051;
            channel2p1MHz[105] = -0.007720404;
            channel2p1MHz[106] = 0.004647364;
            channel2p1MHz[107] = -0.000846717;
            channel2p1MHz[108] = -0.002670654;
            channel2p1MHz[109] = 0.005088601;
            channel2p1MHz[110] = -0.005967104;
            channel2p1MHz[111] = 0.005304334;
            channel2p1MHz[112] = -0.003479728;
            channel2p1MHz[113] = 0.001106685;
            channel2p1MHz[114] = 0.001155068;
            channel2p1MHz[115] = -0.002772801;
            channel2p1MHz[116] = 0.003456889;
            channel2p1MHz[117] = -0.003196782;
            channel2p1MHz[118] = 0.002219027;
            channel2p1MHz[119] = -0.000889945;
            channel2p1MHz[120] = -0.000403047;
            channel2p1MHz[121] = 0.001356267;
            channel2p1MHz[122] = -0.001814993;
            channel2p1MHz[123] = 0.00178824;
            channel2p1MHz[124] = -0.001417755;
            channel2p1MHz[125] = 0.000918442;
            channel2p1MHz[126] = -0.000512486;
            // Once this assignment runs, all four tables are complete; nothing normalises or
            // checks the values, so they are exactly the literals above.
            channel2p1MHz[127] = -0.001681443;
        }

        /// <summary>
        /// Replaces every tap in the four tables with round(tap × bitScale × firScaleFactor),
        /// stored back as a double holding a whole number. Negative results are wrapped by adding
        /// 65536, which is the two's-complement bit pattern of a 16-bit word read as unsigned, so
        /// any result within -32768..32767 ends up in 0..65535. Because the arrays are overwritten,
        /// the product bitScale × firScaleFactor is the only thing that decides the word size of
        /// the result.
        /// </summary>
        public void Scale(int bitScale, double firScaleFactor)
        {
            // The loop bound is the literal 128, matching the constructor's allocation, not
            // channel1p8MHz.Length.
            for (int i = 0; i < 128; i++)
            {
                // bitScale is promoted to double, so the whole product is computed in floating
                // point before Math.Round. Math.Round without a mode rounds halves to even, so 2.5
                // gives 2 and 3.5 gives 4. Example: tap 1 = -0.002405524 with bitScale 32768 and
                // factor 1 gives -78.825, which rounds to -79.
                int v = (int)Math.Round(channel1p8MHz[i] * bitScale * firScaleFactor);
                // Only negatives take the wrap; zero and positive values are stored as they are.
                if (v < 0)
                {
                    // Continuing the example, 65536 + (-79) = 65457, i.e. 0xFFB1, the 16-bit
                    // two's-complement form of -79.
                    v = (65536 + v);
                }
                // The int widens back to double exactly, so readers afterwards see 65457.0 in
                // place of -0.002405524.
                channel1p8MHz[i] = v;
            }
            // Same conversion for the second table. The four loops differ only in the array they
            // touch, so any change to rounding or wrapping has to be made in each of them.
            for (int i = 0; i < 128; i++)
            {
                // Example: tap 26 = 0.000058061 times a product of 32768 gives 1.90, which rounds
                // to 2 and is stored unchanged because it is positive.
                int v = (int)Math.Round(channel1p9MHz[i] * bitScale * firScaleFactor);
                if (v < 0)
                {
                    // Example: tap 51 = -0.000036007 times 32768 gives -1.18, which rounds to -1
                    // and wraps to 65535.
                    v = (65536 + v);
                }
                channel1p9MHz[i] = v;
            }
            // Third table; its first tap -0.000506546 times a product of 32768 gives -16.60, which
            // rounds to -17 and wraps to 65519.
            for (int i = 0; i < 128; i++)
            {
                int v = (int)Math.Round(channel2p0MHz[i] * bitScale * firScaleFactor);
                if (v < 0)
                {
                    v = (65536 + v);
                }
                channel2p0MHz[i] = v;
            }
            // Fourth table. Tiny taps can vanish: at a product of 4096, tap 51 (0.000066715) gives
            // 0.27 and rounds to 0.
            for (int i = 0; i < 128; i++)
            {
                int v = (int)Math.Round(channel2p1MHz[i] * bitScale * firScaleFactor);
                if (v < 0)
                {
                    // Example: tap 0 = -0.001681443 times a product of 32768 gives -55.10, which
                    // rounds to -55 and wraps to 65481.
                    v = (65536 + v);
                }
                // After this last loop all 512 entries hold whole numbers, readable through the
                // four properties.
                channel2p1MHz[i] = v;
            }
        }
    }
}
