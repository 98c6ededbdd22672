/*
 * Provides 328 parameterless static accessors, each returning one string. Each accessor reads qyb
 * at its own fixed index and returns that entry when it is not null. Otherwise it returns what qyc
 * produces from the same index and two further integers. The indexes run consecutively from 7364
 * to 7691 in declaration order, one per accessor. The second and third integers chain from each
 * accessor to the next: every second argument equals the previous accessor's second argument plus
 * its third, so 196205 + 14 gives 196219. No accessor calls another or keeps state of its own. The
 * only shared data is whatever qyb and qyc hold, so the accessors can be called in any order.
 */
namespace caa
{
    internal partial class eei
    {
        /// <summary>
        /// When qyb[7364] is not null it is returned and qyc is never called; when it is null, the
        /// result of qyc(7364, 196205, 14) is returned. The first argument repeats the qyb index,
        /// so an edit to one must be made to both, or the lookup and the fallback would address
        /// different entries.
        /// </summary>
        public static string BsQ() => qyb[7364] ?? qyc(7364, 196205, 14);

        /// <summary>
        /// 196219 is 196205 + 14 from the accessor above. Keeping that sum exact keeps the (second,
        /// third) pairs back to back, with no gap or overlap between neighbours.
        /// </summary>
        public static string Bsq() => qyb[7365] ?? qyc(7365, 196219, 21);

        public static string BsR() => qyb[7366] ?? qyc(7366, 196240, 15);

        /// <summary>
        /// The indexer is read before qyc is considered, so qyb must accept 7367. Whatever qyb does
        /// for that index happens before any fallback can run.
        /// </summary>
        public static string Bsr() => qyb[7367] ?? qyc(7367, 196255, 16);

        public static string BsS() => qyb[7368] ?? qyc(7368, 196271, 22);

        public static string Bss() => qyb[7369] ?? qyc(7369, 196293, 17);

        public static string BsT() => qyb[7370] ?? qyc(7370, 196310, 16);

        public static string Bst() => qyb[7371] ?? qyc(7371, 196326, 15);

        public static string BsU() => qyb[7372] ?? qyc(7372, 196341, 17);

        public static string Bsu() => qyb[7373] ?? qyc(7373, 196358, 12);

        public static string BsV() => qyb[7374] ?? qyc(7374, 196370, 12);

        public static string Bsv() => qyb[7375] ?? qyc(7375, 196382, 25);

        /// <summary>
        /// A third argument of 3 is among the smallest in this group. The chain still holds: 196407
        /// + 3 = 196410, the second argument of the next accessor.
        /// </summary>
        public static string BsW() => qyb[7376] ?? qyc(7376, 196407, 3);

        public static string Bsw() => qyb[7377] ?? qyc(7377, 196410, 11);

        public static string BsX() => qyb[7378] ?? qyc(7378, 196421, 4);

        public static string Bsx() => qyb[7379] ?? qyc(7379, 196425, 5);

        public static string BsY() => qyb[7380] ?? qyc(7380, 196430, 11);

        public static string Bsy() => qyb[7381] ?? qyc(7381, 196441, 6);

        public static string BsZ() => qyb[7382] ?? qyc(7382, 196447, 16);

        public static string Bsz() => qyb[7383] ?? qyc(7383, 196463, 14);

        /// <summary>
        /// The index rises by exactly one where the name prefix changes, from 7383 above to 7384
        /// here, and the second argument continues as 196463 + 14 = 196477.
        /// </summary>
        public static string BTA() => qyb[7384] ?? qyc(7384, 196477, 10);

        public static string BTa() => qyb[7385] ?? qyc(7385, 196487, 7);

        public static string BTB() => qyb[7386] ?? qyc(7386, 196494, 14);

        public static string BTb() => qyb[7387] ?? qyc(7387, 196508, 11);

        public static string BTC() => qyb[7388] ?? qyc(7388, 196519, 11);

        public static string BTc() => qyb[7389] ?? qyc(7389, 196530, 10);

        public static string BTD() => qyb[7390] ?? qyc(7390, 196540, 6);

        public static string BTd() => qyb[7391] ?? qyc(7391, 196546, 6);

        public static string BTE() => qyb[7392] ?? qyc(7392, 196552, 20);

        public static string BTe() => qyb[7393] ?? qyc(7393, 196572, 13);

        public static string BTF() => qyb[7394] ?? qyc(7394, 196585, 17);

        public static string BTf() => qyb[7395] ?? qyc(7395, 196602, 16);

        public static string BTG() => qyb[7396] ?? qyc(7396, 196618, 11);

        public static string BTg() => qyb[7397] ?? qyc(7397, 196629, 16);

        public static string BTH() => qyb[7398] ?? qyc(7398, 196645, 12);

        public static string BTh() => qyb[7399] ?? qyc(7399, 196657, 14);

        public static string BTI() => qyb[7400] ?? qyc(7400, 196671, 17);

        public static string BTi() => qyb[7401] ?? qyc(7401, 196688, 16);

        public static string BTJ() => qyb[7402] ?? qyc(7402, 196704, 8);

        public static string BTj() => qyb[7403] ?? qyc(7403, 196712, 10);

        public static string BTK() => qyb[7404] ?? qyc(7404, 196722, 7);

        public static string BTk() => qyb[7405] ?? qyc(7405, 196729, 13);

        public static string BTL() => qyb[7406] ?? qyc(7406, 196742, 23);

        public static string BTl() => qyb[7407] ?? qyc(7407, 196765, 15);

        public static string BTM() => qyb[7408] ?? qyc(7408, 196780, 13);

        public static string BTm() => qyb[7409] ?? qyc(7409, 196793, 12);

        public static string BTN() => qyb[7410] ?? qyc(7410, 196805, 13);

        /// <summary>
        /// If qyb[7411] is null, the call reduces to qyc(7411, 196818, 7), and that value is
        /// returned unchanged. Nothing in this accessor writes it back into qyb.
        /// </summary>
        public static string BTn() => qyb[7411] ?? qyc(7411, 196818, 7);

        public static string BTO() => qyb[7412] ?? qyc(7412, 196825, 17);

        public static string BTo() => qyb[7413] ?? qyc(7413, 196842, 17);

        public static string BTP() => qyb[7414] ?? qyc(7414, 196859, 9);

        public static string BTp() => qyb[7415] ?? qyc(7415, 196868, 6);

        public static string BTQ() => qyb[7416] ?? qyc(7416, 196874, 8);

        public static string BTq() => qyb[7417] ?? qyc(7417, 196882, 11);

        public static string BTR() => qyb[7418] ?? qyc(7418, 196893, 21);

        public static string BTr() => qyb[7419] ?? qyc(7419, 196914, 20);

        public static string BTS() => qyb[7420] ?? qyc(7420, 196934, 6);

        /// <summary>
        /// A longer span makes no difference to the logic: 196940 + 25 = 196965, which is the next
        /// accessor's second argument.
        /// </summary>
        public static string BTs() => qyb[7421] ?? qyc(7421, 196940, 25);

        public static string BTT() => qyb[7422] ?? qyc(7422, 196965, 13);

        public static string BTt() => qyb[7423] ?? qyc(7423, 196978, 10);

        public static string BTU() => qyb[7424] ?? qyc(7424, 196988, 18);

        public static string BTu() => qyb[7425] ?? qyc(7425, 197006, 6);

        public static string BTV() => qyb[7426] ?? qyc(7426, 197012, 14);

        public static string BTv() => qyb[7427] ?? qyc(7427, 197026, 6);

        public static string BTW() => qyb[7428] ?? qyc(7428, 197032, 17);

        public static string BTw() => qyb[7429] ?? qyc(7429, 197049, 13);

        public static string BTX() => qyb[7430] ?? qyc(7430, 197062, 14);

        public static string BTx() => qyb[7431] ?? qyc(7431, 197076, 6);

        public static string BTY() => qyb[7432] ?? qyc(7432, 197082, 14);

        public static string BTy() => qyb[7433] ?? qyc(7433, 197096, 14);

        public static string BTZ() => qyb[7434] ?? qyc(7434, 197110, 18);

        public static string BTz() => qyb[7435] ?? qyc(7435, 197128, 14);

        /// <summary>
        /// The name prefix changes again here, but the index goes on from 7435 to 7436, and 197128
        /// + 14 = 197142 carries the chain across the boundary.
        /// </summary>
        public static string BtA() => qyb[7436] ?? qyc(7436, 197142, 14);

        public static string Bta() => qyb[7437] ?? qyc(7437, 197156, 6);

        public static string BtB() => qyb[7438] ?? qyc(7438, 197162, 6);

        public static string Btb() => qyb[7439] ?? qyc(7439, 197168, 22);

        public static string BtC() => qyb[7440] ?? qyc(7440, 197190, 17);

        public static string Btc() => qyb[7441] ?? qyc(7441, 197207, 22);

        public static string BtD() => qyb[7442] ?? qyc(7442, 197229, 6);

        public static string Btd() => qyb[7443] ?? qyc(7443, 197235, 20);

        public static string BtE() => qyb[7444] ?? qyc(7444, 197255, 20);

        public static string Bte() => qyb[7445] ?? qyc(7445, 197275, 6);

        public static string BtF() => qyb[7446] ?? qyc(7446, 197281, 15);

        public static string Btf() => qyb[7447] ?? qyc(7447, 197296, 6);

        public static string BtG() => qyb[7448] ?? qyc(7448, 197302, 13);

        public static string Btg() => qyb[7449] ?? qyc(7449, 197315, 12);

        public static string BtH() => qyb[7450] ?? qyc(7450, 197327, 17);

        public static string Bth() => qyb[7451] ?? qyc(7451, 197344, 6);

        public static string BtI() => qyb[7452] ?? qyc(7452, 197350, 23);

        public static string Bti() => qyb[7453] ?? qyc(7453, 197373, 11);

        public static string BtJ() => qyb[7454] ?? qyc(7454, 197384, 15);

        public static string Btj() => qyb[7455] ?? qyc(7455, 197399, 6);

        public static string BtK() => qyb[7456] ?? qyc(7456, 197405, 12);

        public static string Btk() => qyb[7457] ?? qyc(7457, 197417, 6);

        public static string BtL() => qyb[7458] ?? qyc(7458, 197423, 9);

        public static string Btl() => qyb[7459] ?? qyc(7459, 197432, 6);

        public static string BtM() => qyb[7460] ?? qyc(7460, 197438, 12);

        /// <summary>
        /// Each call reads qyb[7461] again, and the accessor caches nothing itself. Any entry
        /// placed in qyb at that index is therefore seen on the next call.
        /// </summary>
        public static string Btm() => qyb[7461] ?? qyc(7461, 197450, 18);

        public static string BtN() => qyb[7462] ?? qyc(7462, 197468, 20);

        public static string Btn() => qyb[7463] ?? qyc(7463, 197488, 6);

        public static string BtO() => qyb[7464] ?? qyc(7464, 197494, 6);

        public static string Bto() => qyb[7465] ?? qyc(7465, 197500, 6);

        public static string BtP() => qyb[7466] ?? qyc(7466, 197506, 14);

        public static string Btp() => qyb[7467] ?? qyc(7467, 197520, 21);

        public static string BtQ() => qyb[7468] ?? qyc(7468, 197541, 13);

        public static string Btq() => qyb[7469] ?? qyc(7469, 197554, 13);

        public static string BtR() => qyb[7470] ?? qyc(7470, 197567, 19);

        public static string Btr() => qyb[7471] ?? qyc(7471, 197586, 24);

        public static string BtS() => qyb[7472] ?? qyc(7472, 197610, 6);

        public static string Bts() => qyb[7473] ?? qyc(7473, 197616, 16);

        public static string BtT() => qyb[7474] ?? qyc(7474, 197632, 14);

        public static string Btt() => qyb[7475] ?? qyc(7475, 197646, 6);

        public static string BtU() => qyb[7476] ?? qyc(7476, 197652, 21);

        public static string Btu() => qyb[7477] ?? qyc(7477, 197673, 16);

        public static string BtV() => qyb[7478] ?? qyc(7478, 197689, 17);

        public static string Btv() => qyb[7479] ?? qyc(7479, 197706, 13);

        public static string BtW() => qyb[7480] ?? qyc(7480, 197719, 18);

        public static string Btw() => qyb[7481] ?? qyc(7481, 197737, 6);

        public static string BtX() => qyb[7482] ?? qyc(7482, 197743, 18);

        public static string Btx() => qyb[7483] ?? qyc(7483, 197761, 17);

        public static string BtY() => qyb[7484] ?? qyc(7484, 197778, 16);

        public static string Bty() => qyb[7485] ?? qyc(7485, 197794, 10);

        public static string BtZ() => qyb[7486] ?? qyc(7486, 197804, 11);

        public static string Btz() => qyb[7487] ?? qyc(7487, 197815, 15);

        /// <summary>
        /// The index here is 7488, and the second argument 197830 is 197815 + 15, taken from the
        /// last accessor of the previous name run.
        /// </summary>
        public static string BUA() => qyb[7488] ?? qyc(7488, 197830, 7);

        public static string BUa() => qyb[7489] ?? qyc(7489, 197837, 20);

        public static string BUB() => qyb[7490] ?? qyc(7490, 197857, 18);

        public static string BUb() => qyb[7491] ?? qyc(7491, 197875, 17);

        public static string BUC() => qyb[7492] ?? qyc(7492, 197892, 6);

        public static string BUc() => qyb[7493] ?? qyc(7493, 197898, 14);

        public static string BUD() => qyb[7494] ?? qyc(7494, 197912, 21);

        public static string BUd() => qyb[7495] ?? qyc(7495, 197933, 17);

        public static string BUE() => qyb[7496] ?? qyc(7496, 197950, 21);

        public static string BUe() => qyb[7497] ?? qyc(7497, 197971, 20);

        public static string BUF() => qyb[7498] ?? qyc(7498, 197991, 17);

        public static string BUf() => qyb[7499] ?? qyc(7499, 198008, 17);

        public static string BUG() => qyb[7500] ?? qyc(7500, 198025, 6);

        public static string BUg() => qyb[7501] ?? qyc(7501, 198031, 20);

        public static string BUH() => qyb[7502] ?? qyc(7502, 198051, 12);

        public static string BUh() => qyb[7503] ?? qyc(7503, 198063, 6);

        public static string BUI() => qyb[7504] ?? qyc(7504, 198069, 9);

        public static string BUi() => qyb[7505] ?? qyc(7505, 198078, 19);

        public static string BUJ() => qyb[7506] ?? qyc(7506, 198097, 21);

        public static string BUj() => qyb[7507] ?? qyc(7507, 198118, 6);

        public static string BUK() => qyb[7508] ?? qyc(7508, 198124, 6);

        public static string BUk() => qyb[7509] ?? qyc(7509, 198130, 6);

        public static string BUL() => qyb[7510] ?? qyc(7510, 198136, 11);

        /// <summary>
        /// The ?? operator tests only for null, so qyc runs only when qyb[7511] reads as null at
        /// the moment of the call.
        /// </summary>
        public static string BUl() => qyb[7511] ?? qyc(7511, 198147, 12);

        public static string BUM() => qyb[7512] ?? qyc(7512, 198159, 18);

        public static string BUm() => qyb[7513] ?? qyc(7513, 198177, 6);

        public static string BUN() => qyb[7514] ?? qyc(7514, 198183, 23);

        public static string BUn() => qyb[7515] ?? qyc(7515, 198206, 27);

        public static string BUO() => qyb[7516] ?? qyc(7516, 198233, 9);

        public static string BUo() => qyb[7517] ?? qyc(7517, 198242, 14);

        public static string BUP() => qyb[7518] ?? qyc(7518, 198256, 6);

        public static string BUp() => qyb[7519] ?? qyc(7519, 198262, 6);

        public static string BUQ() => qyb[7520] ?? qyc(7520, 198268, 11);

        public static string BUq() => qyb[7521] ?? qyc(7521, 198279, 13);

        public static string BUR() => qyb[7522] ?? qyc(7522, 198292, 17);

        public static string BUr() => qyb[7523] ?? qyc(7523, 198309, 6);

        public static string BUS() => qyb[7524] ?? qyc(7524, 198315, 16);

        public static string BUs() => qyb[7525] ?? qyc(7525, 198331, 16);

        public static string BUT() => qyb[7526] ?? qyc(7526, 198347, 6);

        public static string BUt() => qyb[7527] ?? qyc(7527, 198353, 14);

        public static string BUU() => qyb[7528] ?? qyc(7528, 198367, 9);

        public static string BUu() => qyb[7529] ?? qyc(7529, 198376, 10);

        public static string BUV() => qyb[7530] ?? qyc(7530, 198386, 9);

        public static string BUv() => qyb[7531] ?? qyc(7531, 198395, 6);

        public static string BUW() => qyb[7532] ?? qyc(7532, 198401, 10);

        public static string BUw() => qyb[7533] ?? qyc(7533, 198411, 19);

        public static string BUX() => qyb[7534] ?? qyc(7534, 198430, 24);

        public static string BUx() => qyb[7535] ?? qyc(7535, 198454, 20);

        public static string BUY() => qyb[7536] ?? qyc(7536, 198474, 26);

        public static string BUy() => qyb[7537] ?? qyc(7537, 198500, 8);

        public static string BUZ() => qyb[7538] ?? qyc(7538, 198508, 4);

        public static string BUz() => qyb[7539] ?? qyc(7539, 198512, 4);

        public static string BuA() => qyb[7540] ?? qyc(7540, 198516, 9);

        public static string Bua() => qyb[7541] ?? qyc(7541, 198525, 8);

        public static string BuB() => qyb[7542] ?? qyc(7542, 198533, 4);

        public static string Bub() => qyb[7543] ?? qyc(7543, 198537, 4);

        public static string BuC() => qyb[7544] ?? qyc(7544, 198541, 9);

        /// <summary>
        /// From here through Buh, every third argument is 6, so the second arguments step by 6:
        /// 198550, 198556, 198562 and so on, up to 198610.
        /// </summary>
        public static string Buc() => qyb[7545] ?? qyc(7545, 198550, 6);

        public static string BuD() => qyb[7546] ?? qyc(7546, 198556, 6);

        public static string Bud() => qyb[7547] ?? qyc(7547, 198562, 6);

        public static string BuE() => qyb[7548] ?? qyc(7548, 198568, 6);

        public static string Bue() => qyb[7549] ?? qyc(7549, 198574, 6);

        public static string BuF() => qyb[7550] ?? qyc(7550, 198580, 6);

        public static string Buf() => qyb[7551] ?? qyc(7551, 198586, 6);

        public static string BuG() => qyb[7552] ?? qyc(7552, 198592, 6);

        public static string Bug() => qyb[7553] ?? qyc(7553, 198598, 6);

        public static string BuH() => qyb[7554] ?? qyc(7554, 198604, 6);

        public static string Buh() => qyb[7555] ?? qyc(7555, 198610, 6);

        /// <summary>
        /// The run of sixes ends at 198610 + 6 = 198616, which is this accessor's second argument.
        /// The third argument then rises to 21, so the next one starts at 198637.
        /// </summary>
        public static string BuI() => qyb[7556] ?? qyc(7556, 198616, 21);

        public static string Bui() => qyb[7557] ?? qyc(7557, 198637, 16);

        public static string BuJ() => qyb[7558] ?? qyc(7558, 198653, 12);

        public static string Buj() => qyb[7559] ?? qyc(7559, 198665, 6);

        public static string BuK() => qyb[7560] ?? qyc(7560, 198671, 21);

        public static string Buk() => qyb[7561] ?? qyc(7561, 198692, 17);

        public static string BuL() => qyb[7562] ?? qyc(7562, 198709, 12);

        public static string Bul() => qyb[7563] ?? qyc(7563, 198721, 10);

        /// <summary>
        /// A span of 49 moves the next start only as far as the sum: 198731 + 49 = 198780, the
        /// second argument of Bum. The lookup itself works exactly as it does for short spans.
        /// </summary>
        public static string BuM() => qyb[7564] ?? qyc(7564, 198731, 49);

        public static string Bum() => qyb[7565] ?? qyc(7565, 198780, 6);

        public static string BuN() => qyb[7566] ?? qyc(7566, 198786, 6);

        public static string Bun() => qyb[7567] ?? qyc(7567, 198792, 6);

        public static string BuO() => qyb[7568] ?? qyc(7568, 198798, 11);

        public static string Buo() => qyb[7569] ?? qyc(7569, 198809, 6);

        public static string BuP() => qyb[7570] ?? qyc(7570, 198815, 4);

        public static string Bup() => qyb[7571] ?? qyc(7571, 198819, 21);

        public static string BuQ() => qyb[7572] ?? qyc(7572, 198840, 20);

        public static string Buq() => qyb[7573] ?? qyc(7573, 198860, 17);

        public static string BuR() => qyb[7574] ?? qyc(7574, 198877, 18);

        public static string Bur() => qyb[7575] ?? qyc(7575, 198895, 19);

        public static string BuS() => qyb[7576] ?? qyc(7576, 198914, 13);

        public static string Bus() => qyb[7577] ?? qyc(7577, 198927, 12);

        public static string BuT() => qyb[7578] ?? qyc(7578, 198939, 12);

        public static string But() => qyb[7579] ?? qyc(7579, 198951, 11);

        public static string BuU() => qyb[7580] ?? qyc(7580, 198962, 9);

        public static string Buu() => qyb[7581] ?? qyc(7581, 198971, 12);

        public static string BuV() => qyb[7582] ?? qyc(7582, 198983, 12);

        public static string Buv() => qyb[7583] ?? qyc(7583, 198995, 13);

        public static string BuW() => qyb[7584] ?? qyc(7584, 199008, 9);

        public static string Buw() => qyb[7585] ?? qyc(7585, 199017, 9);

        public static string BuX() => qyb[7586] ?? qyc(7586, 199026, 8);

        public static string Bux() => qyb[7587] ?? qyc(7587, 199034, 21);

        public static string BuY() => qyb[7588] ?? qyc(7588, 199055, 13);

        public static string Buy() => qyb[7589] ?? qyc(7589, 199068, 20);

        public static string BuZ() => qyb[7590] ?? qyc(7590, 199088, 17);

        public static string Buz() => qyb[7591] ?? qyc(7591, 199105, 18);

        /// <summary>
        /// Larger third arguments follow from here on, such as 33, 37, 40 and 48. Each start still
        /// equals the previous start plus its span, for example 199123 + 24 = 199147.
        /// </summary>
        public static string BVA() => qyb[7592] ?? qyc(7592, 199123, 24);

        public static string BVa() => qyb[7593] ?? qyc(7593, 199147, 6);

        public static string BVB() => qyb[7594] ?? qyc(7594, 199153, 10);

        public static string BVb() => qyb[7595] ?? qyc(7595, 199163, 33);

        public static string BVC() => qyb[7596] ?? qyc(7596, 199196, 9);

        public static string BVc() => qyb[7597] ?? qyc(7597, 199205, 9);

        public static string BVD() => qyb[7598] ?? qyc(7598, 199214, 11);

        public static string BVd() => qyb[7599] ?? qyc(7599, 199225, 6);

        public static string BVE() => qyb[7600] ?? qyc(7600, 199231, 7);

        public static string BVe() => qyb[7601] ?? qyc(7601, 199238, 24);

        public static string BVF() => qyb[7602] ?? qyc(7602, 199262, 11);

        public static string BVf() => qyb[7603] ?? qyc(7603, 199273, 22);

        public static string BVG() => qyb[7604] ?? qyc(7604, 199295, 11);

        public static string BVg() => qyb[7605] ?? qyc(7605, 199306, 5);

        public static string BVH() => qyb[7606] ?? qyc(7606, 199311, 37);

        public static string BVh() => qyb[7607] ?? qyc(7607, 199348, 12);

        public static string BVI() => qyb[7608] ?? qyc(7608, 199360, 5);

        public static string BVi() => qyb[7609] ?? qyc(7609, 199365, 23);

        public static string BVJ() => qyb[7610] ?? qyc(7610, 199388, 40);

        /// <summary>
        /// 7611 appears twice in the expression, once as the qyb index and once as the first
        /// argument of qyc. Every accessor in the group keeps that pair equal.
        /// </summary>
        public static string BVj() => qyb[7611] ?? qyc(7611, 199428, 16);

        public static string BVK() => qyb[7612] ?? qyc(7612, 199444, 27);

        public static string BVk() => qyb[7613] ?? qyc(7613, 199471, 41);

        public static string BVL() => qyb[7614] ?? qyc(7614, 199512, 48);

        public static string BVl() => qyb[7615] ?? qyc(7615, 199560, 19);

        public static string BVM() => qyb[7616] ?? qyc(7616, 199579, 27);

        public static string BVm() => qyb[7617] ?? qyc(7617, 199606, 15);

        public static string BVN() => qyb[7618] ?? qyc(7618, 199621, 47);

        public static string BVn() => qyb[7619] ?? qyc(7619, 199668, 30);

        public static string BVO() => qyb[7620] ?? qyc(7620, 199698, 19);

        public static string BVo() => qyb[7621] ?? qyc(7621, 199717, 39);

        public static string BVP() => qyb[7622] ?? qyc(7622, 199756, 14);

        public static string BVp() => qyb[7623] ?? qyc(7623, 199770, 42);

        public static string BVQ() => qyb[7624] ?? qyc(7624, 199812, 19);

        public static string BVq() => qyb[7625] ?? qyc(7625, 199831, 37);

        public static string BVR() => qyb[7626] ?? qyc(7626, 199868, 41);

        public static string BVr() => qyb[7627] ?? qyc(7627, 199909, 16);

        public static string BVS() => qyb[7628] ?? qyc(7628, 199925, 33);

        public static string BVs() => qyb[7629] ?? qyc(7629, 199958, 31);

        public static string BVT() => qyb[7630] ?? qyc(7630, 199989, 50);

        public static string BVt() => qyb[7631] ?? qyc(7631, 200039, 14);

        public static string BVU() => qyb[7632] ?? qyc(7632, 200053, 46);

        public static string BVu() => qyb[7633] ?? qyc(7633, 200099, 49);

        public static string BVV() => qyb[7634] ?? qyc(7634, 200148, 32);

        public static string BVv() => qyb[7635] ?? qyc(7635, 200180, 20);

        /// <summary>
        /// 200200 + 52 = 200252, the second argument of BVw below. Inserting an accessor would mean
        /// splitting one of these spans rather than shifting all later starts.
        /// </summary>
        public static string BVW() => qyb[7636] ?? qyc(7636, 200200, 52);

        public static string BVw() => qyb[7637] ?? qyc(7637, 200252, 54);

        public static string BVX() => qyb[7638] ?? qyc(7638, 200306, 48);

        public static string BVx() => qyb[7639] ?? qyc(7639, 200354, 43);

        public static string BVY() => qyb[7640] ?? qyc(7640, 200397, 17);

        public static string BVy() => qyb[7641] ?? qyc(7641, 200414, 44);

        public static string BVZ() => qyb[7642] ?? qyc(7642, 200458, 44);

        public static string BVz() => qyb[7643] ?? qyc(7643, 200502, 49);

        /// <summary>
        /// Span 61 at index 7644: 200551 + 61 = 200612, which Bva below uses as its second
        /// argument.
        /// </summary>
        public static string BvA() => qyb[7644] ?? qyc(7644, 200551, 61);

        public static string Bva() => qyb[7645] ?? qyc(7645, 200612, 40);

        public static string BvB() => qyb[7646] ?? qyc(7646, 200652, 16);

        public static string Bvb() => qyb[7647] ?? qyc(7647, 200668, 11);

        /// <summary>
        /// 104 is the largest third argument in this group. 200679 + 104 = 200783, the second
        /// argument of Bvc below, so even this span leaves the chain contiguous.
        /// </summary>
        public static string BvC() => qyb[7648] ?? qyc(7648, 200679, 104);

        public static string Bvc() => qyb[7649] ?? qyc(7649, 200783, 19);

        public static string BvD() => qyb[7650] ?? qyc(7650, 200802, 6);

        public static string Bvd() => qyb[7651] ?? qyc(7651, 200808, 6);

        public static string BvE() => qyb[7652] ?? qyc(7652, 200814, 5);

        public static string Bve() => qyb[7653] ?? qyc(7653, 200819, 6);

        public static string BvF() => qyb[7654] ?? qyc(7654, 200825, 31);

        public static string Bvf() => qyb[7655] ?? qyc(7655, 200856, 25);

        public static string BvG() => qyb[7656] ?? qyc(7656, 200881, 49);

        public static string Bvg() => qyb[7657] ?? qyc(7657, 200930, 58);

        public static string BvH() => qyb[7658] ?? qyc(7658, 200988, 79);

        /// <summary>
        /// A short span of 4 follows the long ones: 200988 + 79 = 201067 starts this accessor, and
        /// 201067 + 4 = 201071 starts BvI.
        /// </summary>
        public static string Bvh() => qyb[7659] ?? qyc(7659, 201067, 4);

        public static string BvI() => qyb[7660] ?? qyc(7660, 201071, 22);

        /// <summary>
        /// 201093 + 28 = 201121, which matches BvJ below. The index moves from 7661 to 7662 in step
        /// with it.
        /// </summary>
        public static string Bvi() => qyb[7661] ?? qyc(7661, 201093, 28);

        public static string BvJ() => qyb[7662] ?? qyc(7662, 201121, 21);

        public static string Bvj() => qyb[7663] ?? qyc(7663, 201142, 8);

        public static string BvK() => qyb[7664] ?? qyc(7664, 201150, 23);

        public static string Bvk() => qyb[7665] ?? qyc(7665, 201173, 16);

        public static string BvL() => qyb[7666] ?? qyc(7666, 201189, 5);

        public static string Bvl() => qyb[7667] ?? qyc(7667, 201194, 20);

        public static string BvM() => qyb[7668] ?? qyc(7668, 201214, 19);

        public static string Bvm() => qyb[7669] ?? qyc(7669, 201233, 22);

        /// <summary>
        /// A third argument of 3 occurs again: 201255 + 3 = 201258, the second argument given to
        /// Bvn.
        /// </summary>
        public static string BvN() => qyb[7670] ?? qyc(7670, 201255, 3);

        public static string Bvn() => qyb[7671] ?? qyc(7671, 201258, 10);

        public static string BvO() => qyb[7672] ?? qyc(7672, 201268, 25);

        public static string Bvo() => qyb[7673] ?? qyc(7673, 201293, 30);

        public static string BvP() => qyb[7674] ?? qyc(7674, 201323, 8);

        public static string Bvp() => qyb[7675] ?? qyc(7675, 201331, 10);

        public static string BvQ() => qyb[7676] ?? qyc(7676, 201341, 22);

        public static string Bvq() => qyb[7677] ?? qyc(7677, 201363, 21);

        public static string BvR() => qyb[7678] ?? qyc(7678, 201384, 27);

        public static string Bvr() => qyb[7679] ?? qyc(7679, 201411, 16);

        public static string BvS() => qyb[7680] ?? qyc(7680, 201427, 8);

        /// <summary>
        /// Only when qyb[7681] is null does control reach qyc(7681, 201435, 12). The next start,
        /// 201447, is 201435 + 12.
        /// </summary>
        public static string Bvs() => qyb[7681] ?? qyc(7681, 201435, 12);

        public static string BvT() => qyb[7682] ?? qyc(7682, 201447, 18);

        public static string Bvt() => qyb[7683] ?? qyc(7683, 201465, 22);

        public static string BvU() => qyb[7684] ?? qyc(7684, 201487, 9);

        public static string Bvu() => qyb[7685] ?? qyc(7685, 201496, 28);

        public static string BvV() => qyb[7686] ?? qyc(7686, 201524, 34);

        public static string Bvv() => qyb[7687] ?? qyc(7687, 201558, 23);

        public static string BvW() => qyb[7688] ?? qyc(7688, 201581, 33);

        public static string Bvw() => qyb[7689] ?? qyc(7689, 201614, 10);

        public static string BvX() => qyb[7690] ?? qyc(7690, 201624, 32);

        /// <summary>
        /// This is the last accessor in the group: index 7691, with a span from 201656 of 28, so
        /// 201656 + 28 = 201684. No accessor in this group starts at 201684.
        /// </summary>
        public static string Bvx() => qyb[7691] ?? qyc(7691, 201656, 28);
    }
}
