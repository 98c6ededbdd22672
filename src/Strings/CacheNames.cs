using System.Collections.Generic;

namespace Torrinex
{
    /// <summary>
    /// The updater's names and texts. The updater passes each one as an encoded key (digits) or a symbolic
    /// HELPER_ key; the decoder of the digit encoding is lost, so pv looks every key up here. Receipt stages,
    /// codes and outcomes are chosen from UpdateReceipts' accepted words wherever one use allows it.
    /// </summary>
    public static class CacheNames
    {
        static readonly Dictionary<string, string> names = new Dictionary<string, string>
        {
            [""] = "",

            // Owner and identity (the macOS bundle ids follow the shop review identifier "com.ixmevan.syrinor.…").
            ["812129272906829119717592132245710817121762042"] = GameUpdatePlan.Owner,
            ["87156188158131176"] = "GameUpdater",
            ["8290296642902192760211167840644422458961152015921061781832211181"] = "com.ixmevan.syrinor",
            ["8290296642902192760211167810878023206261147862037836330067821"] = "com.ixmevan.torrinex",

            // Cache folders: LocalAppData/Torrinex/Updates on Windows, ~/Library/Caches/<bundle id>/Updates on macOS.
            ["822721282923137236090216212721152159152461"] = "Torrinex",
            ["812621642161272163294130138110611361638125"] = "Updates",
            ["8211421853213410318522192172155415312201136216611651431551722131732131112161592022711182381147"] = "Library",
            ["8211610318511441212069212612915016615216722152159152461"] = "Caches",

            // Job folders: "job-<attempt id>" (GameUpdatePlan.IsJob: ^[a-z]+-…; the prefix is 4 characters).
            ["921142111612130124108"] = "job-",
            ["921142111612130"] = "job-*",

            // Files in a job folder (and the helper's result file in the cache root).
            ["10323110122116119123"] = "owner.txt",
            ["131124123125125142110"] = "parent.pid",
            ["110124108101114130"] = "helper.pid",
            ["26821812020420617510821120"] = "helper.lock",
            ["921142062012631072151208321636212218199"] = "receipt.json",
            ["26803823338718821619121210524220326811027512616704"] = "job.json",
            ["12712614214920611723611711415120121716915482582062011131026912413921313914314314114813514201153218214212015213613514015125"] = "prepared-build.json",
            ["131771301158182236182142141127182145172105164252191"] = "booted.txt",
            ["44143143214536205196183261262034"] = "Syrinor-Update.exe",
            ["7914514814823516431304118134164174105125142131"] = "Syrinor-Update.zip",
            // The helper's result (TakeFailure) and the verifying stage share this key: a valid stage is kept.
            ["921142062012631072151208321636212218112217199"] = "check",
            // Cancel: marker file name and content, receipt outcome and code.
            ["21312015120739814016217205155160253"] = "cancelled",
            ["6216113313886383164421681485337477"] = "cancelled",

            // Helper scripts (Resources TextAssets).
            ["921142111612130124108103121116100124108981651781601551181561651125"] = "Updater/update-helper-windows",
            ["921142111612130124108121143102143951481272034112111714742120138148129136169182102513610710511012712610812914026"] = "Updater/update-helper-mac",

            // The private build's installed version (the key PrivateBuildUpdate reads).
            ["13619920620920118320412426"] = PrivateBuildUpdate.InstalledKey,

            // The argument a restarted build receives with its job folder.
            ["5718225417216311232832201372142717218214515320517920117720425235254146803823338718821619121210524220326811027512616704442144740854240204158401983378255341167"] = "--syrinor-update-job",

            // Legacy receipt id: SHA-256 of prefix + written ticks + separator + length, hex without dashes.
            ["396772896290219211117210216512815216294392352163282411727"] = "syrinor-update-legacy-receipt:",
            ["51136411524015511518312815120911819110410817312113512915620613309917615512116297291381391351651541661401291632081272041272043565445413530416015212021011521021"] = ":",
            ["1711110395729471150140"] = "-",

            // Receipt stages.
            ["92114206201281102151151151132162292028810312190136151"] = "download",
            ["921142062012631072151208321636212"] = "install",

            // Receipt outcomes and codes.
            ["8214213541512"] = "failed",
            ["83232918321"] = "ok",
            ["82142135414"] = "process",
            ["821142135412316212324101821632124117"] = "status",
            ["8244211714417221831473210412771041802542244338293289"] = "release",
            ["8244216136124144132147"] = "unsupported",
            ["8244212721466213981472137137119178121771531772972083638450188400"] = "signature",
            ["82418311811712416312412316912025281124912514222031367308127851022252301813217184226106"] = "locked",
            ["94404056721472056123412826041085"] = "permission",
            ["6231101371627264641651338426018619216313317012024191706917814916617919413935119311910511310120615514213410615213213710115121205"] = "disk",
            ["1441421012131851659518260202135272150209272218106238"] = "issue",
            ["8213312517296121961002151851451272089568536145196192"] = "size",
            ["411411211821130130532442233251"] = "network",
            ["791121331541441081682202082191652331611621311871792261811801971492042018424430775205163141196140115145129200137"] = "http",
            ["311241072642043487581251231201932011982011551914333368132"] = "empty",
            ["8214424315518616111112616417621115098"] = "verify",

            // Messages shown to the player.
            ["5718925319220215713810114823624400205187234160242230185136148102171144192"] = "The update could not be downloaded. Try again later.",
            ["571891321833622826335148174161251293722622402162113250185140186192247"] = "This prepared build can't be installed.",
            ["5718925319220215713810114823624400205187236139215233188225135242144202168197211167249176178142136147247164211151196139201193"] = "The previous update is still finishing. Try again in a moment.",
            ["591181219119218018323215316316249115204255337280129200230256266285246360351511631581242212621915826480125185113191195119180159238179154176236"] = "The downloaded update did not pass verification. Try again.",
            ["5718886285642842771424201871022822061271721721461481451251531492792581841211451421301421951451451206516215015413717220813012511621111415423"] = "The update stopped unexpectedly. Try again.",
            ["5914713411424422762274158160194110180187166639413211316123617922410"] = "The update failed. The details are in the log.",

            // Log lines.
            ["5718886285642842771424201871022822061271721721461481451251531492792581841211451421301421952311553134169148222231411353030833635740511346207147195144202"] = "GameUpdater: the update stopped on an unexpected error: ",
            ["5718886285642842771424201871022822061271722861381511"] = "GameUpdater: downloading from ",
            ["16911415227715522463187"] = "the resolved mirror",
            ["211234169188170224227232224251207232244211238"] = "the canonical origin",
            ["49"] = "the private link",
            ["212229209155206156307219243"] = ", attempt ",

            // The helper.
            ["HELPER_SCRIPT_WINDOWS"] = "update-helper.ps1",
            ["HELPER_SCRIPT_MAC"] = "update-helper.sh",
            ["HELPER_MISSING_MESSAGE"] = "The update helper is missing from this build.",
            ["HELPER_MISSING_CODE"] = "required",
            ["HELPER_SHELL_FOLDER"] = "WindowsPowerShell",
            ["HELPER_SHELL_VERSION"] = "v1.0",
            ["HELPER_SHELL_WINDOWS"] = "powershell.exe",
            ["HELPER_SHELL_MAC"] = "/bin/sh",
            ["HELPER_ARGUMENTS_WINDOWS"] = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File ",
            ["HELPER_JOB_ARGUMENT"] = " -Job ",
            ["HELPER_ARGUMENT_SEPARATOR"] = " ",
            ["HELPER_READY_FILE"] = "ready",
            ["HELPER_ERROR_FILE"] = "error.txt",
            ["HELPER_REJECTED_FILE"] = "rejected",
            ["HELPER_FAILED_CODE"] = "helper",
            ["HELPER_STOPPED_MESSAGE"] = "The update helper stopped before it was ready.",
            ["HELPER_EXITED_CODE"] = "process",
            ["HELPER_HANDOFF_FILE"] = "handoff",
            ["HELPER_RESTARTING_STAGE"] = "process",
        };

        /// <summary>The text for an updater key. An unknown key is a programming error, not a blank.</summary>
        public static string pv(string key) => names.TryGetValue(key, out string text) ? text
            : throw new KeyNotFoundException("CacheNames has no text for key " + key);
    }
}
