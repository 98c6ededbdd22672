/*
 * Returns strings from a run of static, parameterless accessors on eei, each tied to a fixed slot
 * number. Each accessor first reads eei.qyb at its own slot and returns that value if it is not
 * null. Only when the slot is null does it call eei.qyc with the same slot number and two more
 * integers. Slots rise by one from 354 in DV to 707 in gp, and the methods come in pairs whose
 * names differ only in letter case. In the calls checked, one call's second integer plus its third
 * gives the next call's second integer, so the second integers form an unbroken chain starting at
 * 11096.
 */
namespace caa
{
	internal partial class eei
	{
		public static string DV()
		{
			// Slot 354 opens the run. The chain starts here: 11096 + 8 = 11104, which is the
			// second argument Dv passes. Because the ?? operator only evaluates its right side
			// when the left side is null, qyc is not called at all while qyb[354] holds a value.
			return eei.qyb[354] ?? eei.qyc(354, 11096, 8);
		}

		/// <summary>
		/// Dv and DV differ only in case. C# identifiers are case-sensitive, so these are two
		/// separate methods with different slots (355 and 354), and a caller has to use the exact
		/// casing to get the intended one.
		/// </summary>
		public static string Dv()
		{
			return eei.qyb[355] ?? eei.qyc(355, 11104, 14);
		}

		public static string DW()
		{
			// A third argument of 3 is among the smallest in the run, but it still keeps the chain
			// intact: 11118 + 3 = 11121, which is the second argument Dw passes next.
			return eei.qyb[356] ?? eei.qyc(356, 11118, 3);
		}

		public static string Dw()
		{
			return eei.qyb[357] ?? eei.qyc(357, 11121, 5);
		}

		public static string DX()
		{
			return eei.qyb[358] ?? eei.qyc(358, 11126, 8);
		}

		public static string Dx()
		{
			return eei.qyb[359] ?? eei.qyc(359, 11134, 12);
		}

		public static string DY()
		{
			return eei.qyb[360] ?? eei.qyc(360, 11146, 9);
		}

		public static string Dy()
		{
			// Here 11155 + 27 = 11182, the value DZ passes. So any change to one call's second or
			// third argument breaks the match with the next call's second argument.
			return eei.qyb[361] ?? eei.qyc(361, 11155, 27);
		}

		public static string DZ()
		{
			// DZ and Dz pass 89 and 95, far above their neighbours. The chain still holds: 11182 +
			// 89 = 11271 for Dz, then 11271 + 95 = 11366, which dA passes. Long entries advance
			// the chain the same way short ones do.
			return eei.qyb[362] ?? eei.qyc(362, 11182, 89);
		}

		public static string Dz()
		{
			return eei.qyb[363] ?? eei.qyc(363, 11271, 95);
		}

		public static string dA()
		{
			return eei.qyb[364] ?? eei.qyc(364, 11366, 39);
		}

		public static string da()
		{
			return eei.qyb[365] ?? eei.qyc(365, 11405, 53);
		}

		public static string dB()
		{
			return eei.qyb[366] ?? eei.qyc(366, 11458, 32);
		}

		public static string db()
		{
			return eei.qyb[367] ?? eei.qyc(367, 11490, 48);
		}

		public static string dC()
		{
			return eei.qyb[368] ?? eei.qyc(368, 11538, 22);
		}

		public static string dc()
		{
			return eei.qyb[369] ?? eei.qyc(369, 11560, 20);
		}

		public static string dD()
		{
			return eei.qyb[370] ?? eei.qyc(370, 11580, 15);
		}

		public static string dd()
		{
			return eei.qyb[371] ?? eei.qyc(371, 11595, 52);
		}

		public static string dE()
		{
			return eei.qyb[372] ?? eei.qyc(372, 11647, 15);
		}

		public static string de()
		{
			return eei.qyb[373] ?? eei.qyc(373, 11662, 12);
		}

		public static string dF()
		{
			return eei.qyb[374] ?? eei.qyc(374, 11674, 18);
		}

		public static string df()
		{
			// Each call repeats its slot number as qyc's first argument (375 here, the same as the
			// index read from qyb). So the value read and the fallback call always refer to the
			// same slot.
			return eei.qyb[375] ?? eei.qyc(375, 11692, 10);
		}

		public static string dG()
		{
			return eei.qyb[376] ?? eei.qyc(376, 11702, 15);
		}

		public static string dg()
		{
			return eei.qyb[377] ?? eei.qyc(377, 11717, 4);
		}

		public static string dH()
		{
			return eei.qyb[378] ?? eei.qyc(378, 11721, 10);
		}

		public static string dh()
		{
			return eei.qyb[379] ?? eei.qyc(379, 11731, 10);
		}

		public static string dI()
		{
			return eei.qyb[380] ?? eei.qyc(380, 11741, 15);
		}

		public static string di()
		{
			return eei.qyb[381] ?? eei.qyc(381, 11756, 20);
		}

		public static string dJ()
		{
			return eei.qyb[382] ?? eei.qyc(382, 11776, 12);
		}

		public static string dj()
		{
			return eei.qyb[383] ?? eei.qyc(383, 11788, 11);
		}

		public static string dK()
		{
			return eei.qyb[384] ?? eei.qyc(384, 11799, 5);
		}

		public static string dk()
		{
			// dk passes 3: 11804 + 3 = 11807, which is dL's second argument. Small and large third
			// arguments alternate freely throughout the run.
			return eei.qyb[385] ?? eei.qyc(385, 11804, 3);
		}

		public static string dL()
		{
			return eei.qyb[386] ?? eei.qyc(386, 11807, 6);
		}

		public static string dl()
		{
			return eei.qyb[387] ?? eei.qyc(387, 11813, 5);
		}

		public static string dM()
		{
			return eei.qyb[388] ?? eei.qyc(388, 11818, 5);
		}

		public static string dm()
		{
			return eei.qyb[389] ?? eei.qyc(389, 11823, 10);
		}

		public static string dN()
		{
			return eei.qyb[390] ?? eei.qyc(390, 11833, 6);
		}

		public static string dn()
		{
			return eei.qyb[391] ?? eei.qyc(391, 11839, 4);
		}

		public static string dO()
		{
			return eei.qyb[392] ?? eei.qyc(392, 11843, 63);
		}

		public static string @do()
		{
			// The @ prefix lets the C# keyword do serve as a method name. Callers write eei.@do(),
			// and removing the prefix would stop the code from compiling.
			return eei.qyb[393] ?? eei.qyc(393, 11906, 4);
		}

		public static string dP()
		{
			return eei.qyb[394] ?? eei.qyc(394, 11910, 12);
		}

		public static string dp()
		{
			return eei.qyb[395] ?? eei.qyc(395, 11922, 36);
		}

		public static string dQ()
		{
			return eei.qyb[396] ?? eei.qyc(396, 11958, 9);
		}

		public static string dq()
		{
			return eei.qyb[397] ?? eei.qyc(397, 11967, 48);
		}

		public static string dR()
		{
			return eei.qyb[398] ?? eei.qyc(398, 12015, 46);
		}

		public static string dr()
		{
			return eei.qyb[399] ?? eei.qyc(399, 12061, 27);
		}

		public static string dS()
		{
			return eei.qyb[400] ?? eei.qyc(400, 12088, 21);
		}

		public static string ds()
		{
			return eei.qyb[401] ?? eei.qyc(401, 12109, 52);
		}

		public static string dT()
		{
			return eei.qyb[402] ?? eei.qyc(402, 12161, 49);
		}

		public static string dt()
		{
			return eei.qyb[403] ?? eei.qyc(403, 12210, 22);
		}

		public static string dU()
		{
			// dU passes a third argument of 2: 12232 + 2 = 12234, which du passes next. Even the
			// shortest entries keep their neighbours' numbers consecutive.
			return eei.qyb[404] ?? eei.qyc(404, 12232, 2);
		}

		public static string du()
		{
			return eei.qyb[405] ?? eei.qyc(405, 12234, 14);
		}

		public static string dV()
		{
			return eei.qyb[406] ?? eei.qyc(406, 12248, 9);
		}

		public static string dv()
		{
			return eei.qyb[407] ?? eei.qyc(407, 12257, 9);
		}

		public static string dW()
		{
			return eei.qyb[408] ?? eei.qyc(408, 12266, 15);
		}

		public static string dw()
		{
			return eei.qyb[409] ?? eei.qyc(409, 12281, 19);
		}

		public static string dX()
		{
			return eei.qyb[410] ?? eei.qyc(410, 12300, 15);
		}

		public static string dx()
		{
			// dx passes 110: 12315 + 110 = 12425, which dY passes. The sum checks the same way
			// here as for the short entries around it.
			return eei.qyb[411] ?? eei.qyc(411, 12315, 110);
		}

		public static string dY()
		{
			return eei.qyb[412] ?? eei.qyc(412, 12425, 14);
		}

		public static string dy()
		{
			return eei.qyb[413] ?? eei.qyc(413, 12439, 79);
		}

		public static string dZ()
		{
			return eei.qyb[414] ?? eei.qyc(414, 12518, 13);
		}

		public static string dz()
		{
			return eei.qyb[415] ?? eei.qyc(415, 12531, 8);
		}

		public static string EA()
		{
			return eei.qyb[416] ?? eei.qyc(416, 12539, 18);
		}

		public static string Ea()
		{
			return eei.qyb[417] ?? eei.qyc(417, 12557, 21);
		}

		public static string EB()
		{
			return eei.qyb[418] ?? eei.qyc(418, 12578, 19);
		}

		public static string Eb()
		{
			return eei.qyb[419] ?? eei.qyc(419, 12597, 47);
		}

		public static string EC()
		{
			return eei.qyb[420] ?? eei.qyc(420, 12644, 42);
		}

		public static string Ec()
		{
			return eei.qyb[421] ?? eei.qyc(421, 12686, 41);
		}

		public static string ED()
		{
			return eei.qyb[422] ?? eei.qyc(422, 12727, 24);
		}

		public static string Ed()
		{
			// Ed passes 125, one of the larger values in the run. 12751 + 125 = 12876 lines up
			// with EE's second argument.
			return eei.qyb[423] ?? eei.qyc(423, 12751, 125);
		}

		public static string EE()
		{
			return eei.qyb[424] ?? eei.qyc(424, 12876, 9);
		}

		public static string Ee()
		{
			return eei.qyb[425] ?? eei.qyc(425, 12885, 14);
		}

		public static string EF()
		{
			return eei.qyb[426] ?? eei.qyc(426, 12899, 5);
		}

		public static string Ef()
		{
			return eei.qyb[427] ?? eei.qyc(427, 12904, 5);
		}

		public static string EG()
		{
			return eei.qyb[428] ?? eei.qyc(428, 12909, 13);
		}

		public static string Eg()
		{
			return eei.qyb[429] ?? eei.qyc(429, 12922, 29);
		}

		public static string EH()
		{
			return eei.qyb[430] ?? eei.qyc(430, 12951, 49);
		}

		public static string Eh()
		{
			return eei.qyb[431] ?? eei.qyc(431, 13000, 52);
		}

		public static string EI()
		{
			return eei.qyb[432] ?? eei.qyc(432, 13052, 11);
		}

		public static string Ei()
		{
			return eei.qyb[433] ?? eei.qyc(433, 13063, 17);
		}

		public static string EJ()
		{
			return eei.qyb[434] ?? eei.qyc(434, 13080, 8);
		}

		public static string Ej()
		{
			// Ej passes a third argument of 1: 13088 + 1 = 13089, which is EK's second argument.
			// So a one-unit step also leaves no gap in the chain.
			return eei.qyb[435] ?? eei.qyc(435, 13088, 1);
		}

		public static string EK()
		{
			return eei.qyb[436] ?? eei.qyc(436, 13089, 14);
		}

		public static string Ek()
		{
			return eei.qyb[437] ?? eei.qyc(437, 13103, 20);
		}

		public static string EL()
		{
			return eei.qyb[438] ?? eei.qyc(438, 13123, 4);
		}

		public static string El()
		{
			return eei.qyb[439] ?? eei.qyc(439, 13127, 37);
		}

		public static string EM()
		{
			return eei.qyb[440] ?? eei.qyc(440, 13164, 13);
		}

		public static string Em()
		{
			return eei.qyb[441] ?? eei.qyc(441, 13177, 21);
		}

		public static string EN()
		{
			return eei.qyb[442] ?? eei.qyc(442, 13198, 83);
		}

		public static string En()
		{
			return eei.qyb[443] ?? eei.qyc(443, 13281, 8);
		}

		public static string EO()
		{
			return eei.qyb[444] ?? eei.qyc(444, 13289, 14);
		}

		public static string Eo()
		{
			return eei.qyb[445] ?? eei.qyc(445, 13303, 7);
		}

		public static string EP()
		{
			return eei.qyb[446] ?? eei.qyc(446, 13310, 7);
		}

		public static string Ep()
		{
			return eei.qyb[447] ?? eei.qyc(447, 13317, 16);
		}

		public static string EQ()
		{
			// EQ passes 110, the same as dx earlier. Equal third arguments still come with
			// different second arguments (13333 here versus 12315), because each one depends on
			// where the chain has reached.
			return eei.qyb[448] ?? eei.qyc(448, 13333, 110);
		}

		public static string Eq()
		{
			return eei.qyb[449] ?? eei.qyc(449, 13443, 17);
		}

		public static string ER()
		{
			return eei.qyb[450] ?? eei.qyc(450, 13460, 21);
		}

		public static string Er()
		{
			return eei.qyb[451] ?? eei.qyc(451, 13481, 23);
		}

		public static string ES()
		{
			return eei.qyb[452] ?? eei.qyc(452, 13504, 20);
		}

		public static string Es()
		{
			return eei.qyb[453] ?? eei.qyc(453, 13524, 4);
		}

		public static string ET()
		{
			return eei.qyb[454] ?? eei.qyc(454, 13528, 20);
		}

		public static string Et()
		{
			return eei.qyb[455] ?? eei.qyc(455, 13548, 5);
		}

		public static string EU()
		{
			return eei.qyb[456] ?? eei.qyc(456, 13553, 41);
		}

		public static string Eu()
		{
			return eei.qyb[457] ?? eei.qyc(457, 13594, 18);
		}

		public static string EV()
		{
			return eei.qyb[458] ?? eei.qyc(458, 13612, 4);
		}

		public static string Ev()
		{
			return eei.qyb[459] ?? eei.qyc(459, 13616, 41);
		}

		public static string EW()
		{
			return eei.qyb[460] ?? eei.qyc(460, 13657, 40);
		}

		public static string Ew()
		{
			return eei.qyb[461] ?? eei.qyc(461, 13697, 42);
		}

		public static string EX()
		{
			return eei.qyb[462] ?? eei.qyc(462, 13739, 53);
		}

		public static string Ex()
		{
			return eei.qyb[463] ?? eei.qyc(463, 13792, 40);
		}

		public static string EY()
		{
			return eei.qyb[464] ?? eei.qyc(464, 13832, 8);
		}

		public static string Ey()
		{
			return eei.qyb[465] ?? eei.qyc(465, 13840, 34);
		}

		public static string EZ()
		{
			return eei.qyb[466] ?? eei.qyc(466, 13874, 17);
		}

		public static string Ez()
		{
			return eei.qyb[467] ?? eei.qyc(467, 13891, 25);
		}

		public static string eA()
		{
			return eei.qyb[468] ?? eei.qyc(468, 13916, 6);
		}

		public static string ea()
		{
			return eei.qyb[469] ?? eei.qyc(469, 13922, 6);
		}

		public static string eB()
		{
			return eei.qyb[470] ?? eei.qyc(470, 13928, 2);
		}

		public static string eb()
		{
			// Here 13930 + 11 = 13941, the value eC passes. Slot 471 follows slot 470 of eB, which
			// passed only 2 (13928 + 2 = 13930).
			return eei.qyb[471] ?? eei.qyc(471, 13930, 11);
		}

		public static string eC()
		{
			return eei.qyb[472] ?? eei.qyc(472, 13941, 45);
		}

		public static string ec()
		{
			return eei.qyb[473] ?? eei.qyc(473, 13986, 80);
		}

		public static string eD()
		{
			return eei.qyb[474] ?? eei.qyc(474, 14066, 16);
		}

		public static string ed()
		{
			return eei.qyb[475] ?? eei.qyc(475, 14082, 31);
		}

		public static string eE()
		{
			return eei.qyb[476] ?? eei.qyc(476, 14113, 25);
		}

		public static string ee()
		{
			return eei.qyb[477] ?? eei.qyc(477, 14138, 18);
		}

		public static string eF()
		{
			return eei.qyb[478] ?? eei.qyc(478, 14156, 45);
		}

		public static string ef()
		{
			return eei.qyb[479] ?? eei.qyc(479, 14201, 81);
		}

		public static string eG()
		{
			return eei.qyb[480] ?? eei.qyc(480, 14282, 17);
		}

		public static string eg()
		{
			return eei.qyb[481] ?? eei.qyc(481, 14299, 10);
		}

		public static string eH()
		{
			return eei.qyb[482] ?? eei.qyc(482, 14309, 24);
		}

		public static string eh()
		{
			return eei.qyb[483] ?? eei.qyc(483, 14333, 5);
		}

		public static string eI()
		{
			return eei.qyb[484] ?? eei.qyc(484, 14338, 34);
		}

		public static string ei()
		{
			// ei also passes 1: 14372 + 1 = 14373, which eJ passes next. So this one-unit step
			// keeps the chain contiguous in the same way as Ej's.
			return eei.qyb[485] ?? eei.qyc(485, 14372, 1);
		}

		public static string eJ()
		{
			return eei.qyb[486] ?? eei.qyc(486, 14373, 22);
		}

		public static string ej()
		{
			return eei.qyb[487] ?? eei.qyc(487, 14395, 19);
		}

		public static string eK()
		{
			return eei.qyb[488] ?? eei.qyc(488, 14414, 5);
		}

		public static string ek()
		{
			// ek, eL and el each pass 17. Their second arguments still step by 17: 14419, 14436,
			// 14453. That shows the second argument is chained, not fixed by the third.
			return eei.qyb[489] ?? eei.qyc(489, 14419, 17);
		}

		public static string eL()
		{
			return eei.qyb[490] ?? eei.qyc(490, 14436, 17);
		}

		public static string el()
		{
			return eei.qyb[491] ?? eei.qyc(491, 14453, 17);
		}

		public static string eM()
		{
			return eei.qyb[492] ?? eei.qyc(492, 14470, 13);
		}

		public static string em()
		{
			return eei.qyb[493] ?? eei.qyc(493, 14483, 7);
		}

		public static string eN()
		{
			return eei.qyb[494] ?? eei.qyc(494, 14490, 9);
		}

		public static string en()
		{
			return eei.qyb[495] ?? eei.qyc(495, 14499, 18);
		}

		public static string eO()
		{
			return eei.qyb[496] ?? eei.qyc(496, 14517, 12);
		}

		public static string eo()
		{
			return eei.qyb[497] ?? eei.qyc(497, 14529, 18);
		}

		public static string eP()
		{
			return eei.qyb[498] ?? eei.qyc(498, 14547, 26);
		}

		public static string ep()
		{
			// ep passes 103: 14573 + 103 = 14676, the value eQ passes.
			return eei.qyb[499] ?? eei.qyc(499, 14573, 103);
		}

		public static string eQ()
		{
			return eei.qyb[500] ?? eei.qyc(500, 14676, 19);
		}

		public static string eq()
		{
			return eei.qyb[501] ?? eei.qyc(501, 14695, 19);
		}

		public static string eR()
		{
			return eei.qyb[502] ?? eei.qyc(502, 14714, 18);
		}

		public static string er()
		{
			return eei.qyb[503] ?? eei.qyc(503, 14732, 58);
		}

		public static string eS()
		{
			return eei.qyb[504] ?? eei.qyc(504, 14790, 16);
		}

		public static string es()
		{
			return eei.qyb[505] ?? eei.qyc(505, 14806, 15);
		}

		public static string eT()
		{
			return eei.qyb[506] ?? eei.qyc(506, 14821, 21);
		}

		public static string et()
		{
			return eei.qyb[507] ?? eei.qyc(507, 14842, 21);
		}

		public static string eU()
		{
			return eei.qyb[508] ?? eei.qyc(508, 14863, 46);
		}

		public static string eu()
		{
			return eei.qyb[509] ?? eei.qyc(509, 14909, 23);
		}

		public static string eV()
		{
			return eei.qyb[510] ?? eei.qyc(510, 14932, 5);
		}

		public static string ev()
		{
			return eei.qyb[511] ?? eei.qyc(511, 14937, 29);
		}

		public static string eW()
		{
			return eei.qyb[512] ?? eei.qyc(512, 14966, 23);
		}

		public static string ew()
		{
			return eei.qyb[513] ?? eei.qyc(513, 14989, 18);
		}

		public static string eX()
		{
			// eX, ex, eY and ey pass 109, 66, 95 and 122 in a row. The chain runs 15007 → 15116 →
			// 15182 → 15277 → 15399, the last being eZ's second argument.
			return eei.qyb[514] ?? eei.qyc(514, 15007, 109);
		}

		public static string ex()
		{
			return eei.qyb[515] ?? eei.qyc(515, 15116, 66);
		}

		public static string eY()
		{
			return eei.qyb[516] ?? eei.qyc(516, 15182, 95);
		}

		public static string ey()
		{
			return eei.qyb[517] ?? eei.qyc(517, 15277, 122);
		}

		public static string eZ()
		{
			return eei.qyb[518] ?? eei.qyc(518, 15399, 21);
		}

		public static string ez()
		{
			return eei.qyb[519] ?? eei.qyc(519, 15420, 14);
		}

		public static string FA()
		{
			return eei.qyb[520] ?? eei.qyc(520, 15434, 14);
		}

		public static string Fa()
		{
			return eei.qyb[521] ?? eei.qyc(521, 15448, 15);
		}

		public static string FB()
		{
			return eei.qyb[522] ?? eei.qyc(522, 15463, 22);
		}

		public static string Fb()
		{
			return eei.qyb[523] ?? eei.qyc(523, 15485, 12);
		}

		public static string FC()
		{
			return eei.qyb[524] ?? eei.qyc(524, 15497, 6);
		}

		public static string Fc()
		{
			return eei.qyb[525] ?? eei.qyc(525, 15503, 11);
		}

		public static string FD()
		{
			return eei.qyb[526] ?? eei.qyc(526, 15514, 8);
		}

		public static string Fd()
		{
			return eei.qyb[527] ?? eei.qyc(527, 15522, 8);
		}

		public static string FE()
		{
			return eei.qyb[528] ?? eei.qyc(528, 15530, 25);
		}

		public static string Fe()
		{
			return eei.qyb[529] ?? eei.qyc(529, 15555, 22);
		}

		public static string FF()
		{
			return eei.qyb[530] ?? eei.qyc(530, 15577, 23);
		}

		public static string Ff()
		{
			return eei.qyb[531] ?? eei.qyc(531, 15600, 59);
		}

		public static string FG()
		{
			return eei.qyb[532] ?? eei.qyc(532, 15659, 49);
		}

		public static string Fg()
		{
			return eei.qyb[533] ?? eei.qyc(533, 15708, 49);
		}

		public static string FH()
		{
			// FH passes 72: 15757 + 72 = 15829, which Fh passes before its own third argument of 5
			// moves the chain to 15834.
			return eei.qyb[534] ?? eei.qyc(534, 15757, 72);
		}

		public static string Fh()
		{
			return eei.qyb[535] ?? eei.qyc(535, 15829, 5);
		}

		public static string FI()
		{
			return eei.qyb[536] ?? eei.qyc(536, 15834, 37);
		}

		public static string Fi()
		{
			return eei.qyb[537] ?? eei.qyc(537, 15871, 15);
		}

		public static string FJ()
		{
			return eei.qyb[538] ?? eei.qyc(538, 15886, 20);
		}

		public static string Fj()
		{
			return eei.qyb[539] ?? eei.qyc(539, 15906, 25);
		}

		public static string FK()
		{
			return eei.qyb[540] ?? eei.qyc(540, 15931, 19);
		}

		public static string Fk()
		{
			return eei.qyb[541] ?? eei.qyc(541, 15950, 22);
		}

		public static string FL()
		{
			return eei.qyb[542] ?? eei.qyc(542, 15972, 42);
		}

		public static string Fl()
		{
			return eei.qyb[543] ?? eei.qyc(543, 16014, 55);
		}

		public static string FM()
		{
			return eei.qyb[544] ?? eei.qyc(544, 16069, 15);
		}

		public static string Fm()
		{
			return eei.qyb[545] ?? eei.qyc(545, 16084, 18);
		}

		public static string FN()
		{
			return eei.qyb[546] ?? eei.qyc(546, 16102, 23);
		}

		public static string Fn()
		{
			return eei.qyb[547] ?? eei.qyc(547, 16125, 12);
		}

		public static string FO()
		{
			return eei.qyb[548] ?? eei.qyc(548, 16137, 59);
		}

		public static string Fo()
		{
			return eei.qyb[549] ?? eei.qyc(549, 16196, 54);
		}

		public static string FP()
		{
			return eei.qyb[550] ?? eei.qyc(550, 16250, 54);
		}

		public static string Fp()
		{
			return eei.qyb[551] ?? eei.qyc(551, 16304, 35);
		}

		public static string FQ()
		{
			return eei.qyb[552] ?? eei.qyc(552, 16339, 19);
		}

		public static string Fq()
		{
			return eei.qyb[553] ?? eei.qyc(553, 16358, 18);
		}

		public static string FR()
		{
			return eei.qyb[554] ?? eei.qyc(554, 16376, 18);
		}

		public static string Fr()
		{
			return eei.qyb[555] ?? eei.qyc(555, 16394, 13);
		}

		public static string FS()
		{
			return eei.qyb[556] ?? eei.qyc(556, 16407, 14);
		}

		public static string Fs()
		{
			return eei.qyb[557] ?? eei.qyc(557, 16421, 5);
		}

		public static string FT()
		{
			return eei.qyb[558] ?? eei.qyc(558, 16426, 19);
		}

		public static string Ft()
		{
			return eei.qyb[559] ?? eei.qyc(559, 16445, 21);
		}

		public static string FU()
		{
			return eei.qyb[560] ?? eei.qyc(560, 16466, 13);
		}

		public static string Fu()
		{
			return eei.qyb[561] ?? eei.qyc(561, 16479, 14);
		}

		public static string FV()
		{
			return eei.qyb[562] ?? eei.qyc(562, 16493, 25);
		}

		public static string Fv()
		{
			// Fv passes 103: 16518 + 103 = 16621, which FW passes.
			return eei.qyb[563] ?? eei.qyc(563, 16518, 103);
		}

		public static string FW()
		{
			return eei.qyb[564] ?? eei.qyc(564, 16621, 16);
		}

		public static string Fw()
		{
			return eei.qyb[565] ?? eei.qyc(565, 16637, 9);
		}

		public static string FX()
		{
			return eei.qyb[566] ?? eei.qyc(566, 16646, 18);
		}

		public static string Fx()
		{
			return eei.qyb[567] ?? eei.qyc(567, 16664, 14);
		}

		public static string FY()
		{
			return eei.qyb[568] ?? eei.qyc(568, 16678, 13);
		}

		public static string Fy()
		{
			return eei.qyb[569] ?? eei.qyc(569, 16691, 12);
		}

		public static string FZ()
		{
			return eei.qyb[570] ?? eei.qyc(570, 16703, 12);
		}

		public static string Fz()
		{
			return eei.qyb[571] ?? eei.qyc(571, 16715, 9);
		}

		public static string fA()
		{
			return eei.qyb[572] ?? eei.qyc(572, 16724, 16);
		}

		public static string fa()
		{
			return eei.qyb[573] ?? eei.qyc(573, 16740, 8);
		}

		public static string fB()
		{
			return eei.qyb[574] ?? eei.qyc(574, 16748, 12);
		}

		public static string fb()
		{
			return eei.qyb[575] ?? eei.qyc(575, 16760, 11);
		}

		public static string fC()
		{
			return eei.qyb[576] ?? eei.qyc(576, 16771, 10);
		}

		public static string fc()
		{
			return eei.qyb[577] ?? eei.qyc(577, 16781, 15);
		}

		public static string fD()
		{
			return eei.qyb[578] ?? eei.qyc(578, 16796, 3);
		}

		public static string fd()
		{
			return eei.qyb[579] ?? eei.qyc(579, 16799, 36);
		}

		public static string fE()
		{
			return eei.qyb[580] ?? eei.qyc(580, 16835, 12);
		}

		public static string fe()
		{
			return eei.qyb[581] ?? eei.qyc(581, 16847, 19);
		}

		public static string fF()
		{
			return eei.qyb[582] ?? eei.qyc(582, 16866, 64);
		}

		public static string ff()
		{
			return eei.qyb[583] ?? eei.qyc(583, 16930, 61);
		}

		public static string fG()
		{
			return eei.qyb[584] ?? eei.qyc(584, 16991, 13);
		}

		public static string fg()
		{
			// fg, fH and fh each pass 19. Their second arguments go 17004, 17023, 17042, and fI
			// starts at 17061.
			return eei.qyb[585] ?? eei.qyc(585, 17004, 19);
		}

		public static string fH()
		{
			return eei.qyb[586] ?? eei.qyc(586, 17023, 19);
		}

		public static string fh()
		{
			return eei.qyb[587] ?? eei.qyc(587, 17042, 19);
		}

		public static string fI()
		{
			return eei.qyb[588] ?? eei.qyc(588, 17061, 20);
		}

		public static string fi()
		{
			return eei.qyb[589] ?? eei.qyc(589, 17081, 17);
		}

		public static string fJ()
		{
			return eei.qyb[590] ?? eei.qyc(590, 17098, 18);
		}

		public static string fj()
		{
			return eei.qyb[591] ?? eei.qyc(591, 17116, 5);
		}

		public static string fK()
		{
			return eei.qyb[592] ?? eei.qyc(592, 17121, 18);
		}

		public static string fk()
		{
			return eei.qyb[593] ?? eei.qyc(593, 17139, 5);
		}

		public static string fL()
		{
			return eei.qyb[594] ?? eei.qyc(594, 17144, 32);
		}

		public static string fl()
		{
			return eei.qyb[595] ?? eei.qyc(595, 17176, 21);
		}

		public static string fM()
		{
			return eei.qyb[596] ?? eei.qyc(596, 17197, 4);
		}

		public static string fm()
		{
			// fm passes 2: 17201 + 2 = 17203, the value fN passes. It sits between two calls that
			// each pass 4.
			return eei.qyb[597] ?? eei.qyc(597, 17201, 2);
		}

		public static string fN()
		{
			return eei.qyb[598] ?? eei.qyc(598, 17203, 4);
		}

		public static string fn()
		{
			return eei.qyb[599] ?? eei.qyc(599, 17207, 9);
		}

		public static string fO()
		{
			return eei.qyb[600] ?? eei.qyc(600, 17216, 13);
		}

		public static string fo()
		{
			return eei.qyb[601] ?? eei.qyc(601, 17229, 16);
		}

		public static string fP()
		{
			return eei.qyb[602] ?? eei.qyc(602, 17245, 17);
		}

		public static string fp()
		{
			return eei.qyb[603] ?? eei.qyc(603, 17262, 19);
		}

		public static string fQ()
		{
			return eei.qyb[604] ?? eei.qyc(604, 17281, 17);
		}

		public static string fq()
		{
			return eei.qyb[605] ?? eei.qyc(605, 17298, 18);
		}

		public static string fR()
		{
			return eei.qyb[606] ?? eei.qyc(606, 17316, 13);
		}

		public static string fr()
		{
			return eei.qyb[607] ?? eei.qyc(607, 17329, 86);
		}

		public static string fS()
		{
			return eei.qyb[608] ?? eei.qyc(608, 17415, 90);
		}

		public static string fs()
		{
			// fr, fS and fs pass 86, 90 and 96 in a row. The chain runs 17329 → 17415 → 17505 →
			// 17601, the last being fT's second argument.
			return eei.qyb[609] ?? eei.qyc(609, 17505, 96);
		}

		public static string fT()
		{
			return eei.qyb[610] ?? eei.qyc(610, 17601, 16);
		}

		public static string ft()
		{
			return eei.qyb[611] ?? eei.qyc(611, 17617, 34);
		}

		public static string fU()
		{
			return eei.qyb[612] ?? eei.qyc(612, 17651, 15);
		}

		public static string fu()
		{
			return eei.qyb[613] ?? eei.qyc(613, 17666, 12);
		}

		public static string fV()
		{
			return eei.qyb[614] ?? eei.qyc(614, 17678, 6);
		}

		public static string fv()
		{
			return eei.qyb[615] ?? eei.qyc(615, 17684, 17);
		}

		public static string fW()
		{
			return eei.qyb[616] ?? eei.qyc(616, 17701, 17);
		}

		public static string fw()
		{
			return eei.qyb[617] ?? eei.qyc(617, 17718, 17);
		}

		public static string fX()
		{
			return eei.qyb[618] ?? eei.qyc(618, 17735, 5);
		}

		public static string fx()
		{
			return eei.qyb[619] ?? eei.qyc(619, 17740, 15);
		}

		public static string fY()
		{
			return eei.qyb[620] ?? eei.qyc(620, 17755, 4);
		}

		public static string fy()
		{
			return eei.qyb[621] ?? eei.qyc(621, 17759, 20);
		}

		public static string fZ()
		{
			return eei.qyb[622] ?? eei.qyc(622, 17779, 16);
		}

		public static string fz()
		{
			return eei.qyb[623] ?? eei.qyc(623, 17795, 20);
		}

		public static string GA()
		{
			return eei.qyb[624] ?? eei.qyc(624, 17815, 13);
		}

		public static string Ga()
		{
			return eei.qyb[625] ?? eei.qyc(625, 17828, 14);
		}

		public static string GB()
		{
			return eei.qyb[626] ?? eei.qyc(626, 17842, 19);
		}

		public static string Gb()
		{
			return eei.qyb[627] ?? eei.qyc(627, 17861, 19);
		}

		public static string GC()
		{
			return eei.qyb[628] ?? eei.qyc(628, 17880, 16);
		}

		public static string Gc()
		{
			return eei.qyb[629] ?? eei.qyc(629, 17896, 38);
		}

		public static string GD()
		{
			return eei.qyb[630] ?? eei.qyc(630, 17934, 102);
		}

		public static string Gd()
		{
			return eei.qyb[631] ?? eei.qyc(631, 18036, 79);
		}

		public static string GE()
		{
			return eei.qyb[632] ?? eei.qyc(632, 18115, 66);
		}

		public static string Ge()
		{
			return eei.qyb[633] ?? eei.qyc(633, 18181, 26);
		}

		public static string GF()
		{
			return eei.qyb[634] ?? eei.qyc(634, 18207, 26);
		}

		public static string Gf()
		{
			return eei.qyb[635] ?? eei.qyc(635, 18233, 40);
		}

		public static string GG()
		{
			return eei.qyb[636] ?? eei.qyc(636, 18273, 14);
		}

		public static string Gg()
		{
			return eei.qyb[637] ?? eei.qyc(637, 18287, 18);
		}

		public static string GH()
		{
			return eei.qyb[638] ?? eei.qyc(638, 18305, 54);
		}

		public static string Gh()
		{
			// Gh passes 187, the largest third argument in this run. 18359 + 187 = 18546 is GI's
			// second argument, so even the widest step keeps the chain unbroken.
			return eei.qyb[639] ?? eei.qyc(639, 18359, 187);
		}

		public static string GI()
		{
			return eei.qyb[640] ?? eei.qyc(640, 18546, 16);
		}

		public static string Gi()
		{
			return eei.qyb[641] ?? eei.qyc(641, 18562, 17);
		}

		public static string GJ()
		{
			return eei.qyb[642] ?? eei.qyc(642, 18579, 25);
		}

		public static string Gj()
		{
			// Gj passes 143: 18604 + 143 = 18747, the value GK passes.
			return eei.qyb[643] ?? eei.qyc(643, 18604, 143);
		}

		public static string GK()
		{
			return eei.qyb[644] ?? eei.qyc(644, 18747, 20);
		}

		public static string Gk()
		{
			return eei.qyb[645] ?? eei.qyc(645, 18767, 21);
		}

		public static string GL()
		{
			return eei.qyb[646] ?? eei.qyc(646, 18788, 20);
		}

		public static string Gl()
		{
			return eei.qyb[647] ?? eei.qyc(647, 18808, 24);
		}

		public static string GM()
		{
			return eei.qyb[648] ?? eei.qyc(648, 18832, 67);
		}

		public static string Gm()
		{
			return eei.qyb[649] ?? eei.qyc(649, 18899, 19);
		}

		public static string GN()
		{
			return eei.qyb[650] ?? eei.qyc(650, 18918, 21);
		}

		public static string Gn()
		{
			return eei.qyb[651] ?? eei.qyc(651, 18939, 11);
		}

		public static string GO()
		{
			return eei.qyb[652] ?? eei.qyc(652, 18950, 27);
		}

		public static string Go()
		{
			// Go passes 161: 18977 + 161 = 19138, which GP passes.
			return eei.qyb[653] ?? eei.qyc(653, 18977, 161);
		}

		public static string GP()
		{
			return eei.qyb[654] ?? eei.qyc(654, 19138, 17);
		}

		public static string Gp()
		{
			return eei.qyb[655] ?? eei.qyc(655, 19155, 18);
		}

		public static string GQ()
		{
			// GQ passes 166 and Gq then passes 101. The chain goes 19173 → 19339 → 19440, the last
			// being GR's second argument.
			return eei.qyb[656] ?? eei.qyc(656, 19173, 166);
		}

		public static string Gq()
		{
			return eei.qyb[657] ?? eei.qyc(657, 19339, 101);
		}

		public static string GR()
		{
			return eei.qyb[658] ?? eei.qyc(658, 19440, 12);
		}

		public static string Gr()
		{
			return eei.qyb[659] ?? eei.qyc(659, 19452, 16);
		}

		public static string GS()
		{
			return eei.qyb[660] ?? eei.qyc(660, 19468, 19);
		}

		public static string Gs()
		{
			return eei.qyb[661] ?? eei.qyc(661, 19487, 8);
		}

		public static string GT()
		{
			return eei.qyb[662] ?? eei.qyc(662, 19495, 15);
		}

		public static string Gt()
		{
			return eei.qyb[663] ?? eei.qyc(663, 19510, 10);
		}

		public static string GU()
		{
			return eei.qyb[664] ?? eei.qyc(664, 19520, 24);
		}

		public static string Gu()
		{
			// Gu passes 140: 19544 + 140 = 19684, which GV passes.
			return eei.qyb[665] ?? eei.qyc(665, 19544, 140);
		}

		public static string GV()
		{
			return eei.qyb[666] ?? eei.qyc(666, 19684, 20);
		}

		public static string Gv()
		{
			return eei.qyb[667] ?? eei.qyc(667, 19704, 19);
		}

		public static string GW()
		{
			return eei.qyb[668] ?? eei.qyc(668, 19723, 20);
		}

		public static string Gw()
		{
			return eei.qyb[669] ?? eei.qyc(669, 19743, 20);
		}

		public static string GX()
		{
			// GX passes 142: 19763 + 142 = 19905, which Gx passes next.
			return eei.qyb[670] ?? eei.qyc(670, 19763, 142);
		}

		public static string Gx()
		{
			return eei.qyb[671] ?? eei.qyc(671, 19905, 24);
		}

		public static string GY()
		{
			return eei.qyb[672] ?? eei.qyc(672, 19929, 17);
		}

		public static string Gy()
		{
			return eei.qyb[673] ?? eei.qyc(673, 19946, 21);
		}

		public static string GZ()
		{
			return eei.qyb[674] ?? eei.qyc(674, 19967, 14);
		}

		public static string Gz()
		{
			return eei.qyb[675] ?? eei.qyc(675, 19981, 16);
		}

		public static string gA()
		{
			return eei.qyb[676] ?? eei.qyc(676, 19997, 11);
		}

		public static string ga()
		{
			return eei.qyb[677] ?? eei.qyc(677, 20008, 16);
		}

		public static string gB()
		{
			return eei.qyb[678] ?? eei.qyc(678, 20024, 14);
		}

		public static string gb()
		{
			return eei.qyb[679] ?? eei.qyc(679, 20038, 7);
		}

		public static string gC()
		{
			return eei.qyb[680] ?? eei.qyc(680, 20045, 10);
		}

		public static string gc()
		{
			return eei.qyb[681] ?? eei.qyc(681, 20055, 15);
		}

		public static string gD()
		{
			return eei.qyb[682] ?? eei.qyc(682, 20070, 16);
		}

		public static string gd()
		{
			return eei.qyb[683] ?? eei.qyc(683, 20086, 14);
		}

		public static string gE()
		{
			return eei.qyb[684] ?? eei.qyc(684, 20100, 14);
		}

		public static string ge()
		{
			return eei.qyb[685] ?? eei.qyc(685, 20114, 18);
		}

		public static string gF()
		{
			return eei.qyb[686] ?? eei.qyc(686, 20132, 18);
		}

		public static string gf()
		{
			return eei.qyb[687] ?? eei.qyc(687, 20150, 20);
		}

		public static string gG()
		{
			return eei.qyb[688] ?? eei.qyc(688, 20170, 43);
		}

		public static string gg()
		{
			return eei.qyb[689] ?? eei.qyc(689, 20213, 6);
		}

		public static string gH()
		{
			return eei.qyb[690] ?? eei.qyc(690, 20219, 5);
		}

		public static string gh()
		{
			return eei.qyb[691] ?? eei.qyc(691, 20224, 14);
		}

		public static string gI()
		{
			return eei.qyb[692] ?? eei.qyc(692, 20238, 4);
		}

		public static string gi()
		{
			// gi, gI, gJ and gj pass 3 or 4 each. The chain moves only 20238 → 20242 → 20245 →
			// 20249 → 20253 across them.
			return eei.qyb[693] ?? eei.qyc(693, 20242, 3);
		}

		public static string gJ()
		{
			return eei.qyb[694] ?? eei.qyc(694, 20245, 4);
		}

		public static string gj()
		{
			return eei.qyb[695] ?? eei.qyc(695, 20249, 4);
		}

		public static string gK()
		{
			return eei.qyb[696] ?? eei.qyc(696, 20253, 6);
		}

		public static string gk()
		{
			return eei.qyb[697] ?? eei.qyc(697, 20259, 19);
		}

		public static string gL()
		{
			return eei.qyb[698] ?? eei.qyc(698, 20278, 14);
		}

		public static string gl()
		{
			return eei.qyb[699] ?? eei.qyc(699, 20292, 24);
		}

		public static string gM()
		{
			return eei.qyb[700] ?? eei.qyc(700, 20316, 20);
		}

		public static string gm()
		{
			return eei.qyb[701] ?? eei.qyc(701, 20336, 15);
		}

		public static string gN()
		{
			return eei.qyb[702] ?? eei.qyc(702, 20351, 24);
		}

		public static string gn()
		{
			return eei.qyb[703] ?? eei.qyc(703, 20375, 20);
		}

		public static string gO()
		{
			return eei.qyb[704] ?? eei.qyc(704, 20395, 18);
		}

		public static string go()
		{
			return eei.qyb[705] ?? eei.qyc(705, 20413, 24);
		}

		public static string gP()
		{
			// gP passes 138: 20437 + 138 = 20575, the second argument of gp, the last accessor
			// here.
			return eei.qyb[706] ?? eei.qyc(706, 20437, 138);
		}

		public static string gp()
		{
			// gp reads slot 707, the highest in the run, so qyb has to accept index 707 for this
			// call to succeed. Its pair ends at 20575 + 93 = 20668, and no accessor in this run
			// passes that value. None of the accessors here depends on any other being called
			// first.
			return eei.qyb[707] ?? eei.qyc(707, 20575, 93);
		}
	}
}
