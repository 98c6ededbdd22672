namespace Torrinex
{
    /// <summary>Names, ids, shader properties and errors of the Syrinor mesh media (SyrinorAsset).</summary>
    public static class CoreText
    {
        // Storage and item identity. A cast item: recipe KkN, slot KkL, id KkP + castAsset.
        public const string KkG = "Syrinor";
        public const string KkN = "syrinor-cast";
        public const string KkL = "syrinor";
        public const string KkP = "syrinor:";

        // Native (collection-shaped) documents.
        public const string faq = "head";
        public const string KkT = "oddment";
        public const string KkB = "spin";
        public const string KkU = "torrinex.collection.v1"; // = CollectionAsset.Format
        public const string KkW = "torrinex.collection.v2"; // = CollectionAsset.PhysicalFormat
        public const string KkX = "syrinor-native";

        // Part shading: standard, garment, lit (URP Lit), hair.
        public const string KkC = "standard";
        public const string KkV = "garment";
        public const string Kkh = "lit";
        public const string Kki = "hair";
        public const string Kka_ = @"^[A-Za-z0-9_-]{1,64}(\.(png|jpg|jpeg))?$";

        // Bundled shop items: Resources "Syrinors/<castAsset>/mesh" and its textures beside it.
        public const string Kkm = "Syrinors/";
        public const string Kkn = "/";
        public const string Kko = "mesh";

        // Timing scopes.
        public const string Kks = "Syrinor.MatchesAuthenticated";
        public const string Kkt = "Syrinor.ReadAuthenticated";
        public const string Kku = "Syrinor.Parse";

        // Objects.
        public const string KkD = "Syrinor";
        public const string Kkw = "Surface";
        public const string Kkv = "SyrinorSurface";

        // Shaders: Shader.Find for lit, Resources for the rest.
        public const string Kkx = "Universal Render Pipeline/Lit";
        public const string Kky = "Torrinex/SyrinorHair";
        public const string Kkz = "Torrinex/MonolithGarment";
        public const string Kk_ = "Torrinex/SyrinorGarment";
        public const string KkA = "Torrinex/SyrinorStandard";
        public const string KlK = "SyrinorGarment";
        public const string KlL = "Syrinor";

        // Material properties and keywords (URP Lit names where Lit reads them).
        public const string Kk0 = "_BaseColor";
        public const string Kk1 = "_TailoredCloth";
        public const string Kk2 = "_TailoredSkin";
        public const string Kk3 = "_TailoredEye";
        public const string Kk4 = "_Smoothness";
        public const string Kk5 = "_Metallic";
        public const string Kk6 = "_EmissionColor";
        public const string Kk7 = "_VertexColors";
        public const string Kk8 = "_EMISSION";
        public const string Kk9 = "_Surface";
        public const string Kla = "_Blend";
        public const string Klb = "_ZWrite";
        public const string Klc = "_SrcBlend";
        public const string Kld = "_DstBlend";
        public const string Kle = "_SrcBlendAlpha";
        public const string Klf = "_DstBlendAlpha";
        public const string Klg = "RenderType";
        public const string Klh = "Transparent";
        public const string Kli = "_SURFACE_TYPE_TRANSPARENT";
        public const string Klj = "_MainTex";

        // Validation errors.
        public const string KkQ = "Syrinor id is invalid.";
        public const string KkR = "Syrinor document is missing or too large.";
        public const string KkS = "Syrinor native components are invalid.";
        public const string KkY = "Syrinor native document has no parts.";
        public const string KkZ = "Syrinor wearable package is missing or too detailed.";
        public const string Kka = "Syrinor format is unknown.";
        public const string Kkb = "Syrinor part count is invalid.";
        public const string Kkc = "Syrinor part positions are invalid.";
        public const string Kkd = "Syrinor part triangles are invalid.";
        public const string Kke = "Syrinor part vertex data is invalid.";
        public const string Kkf = "Syrinor texture is invalid.";
        public const string Kkg = "Syrinor cloth class is unknown.";
        public const string Kkj = "Syrinor shading is unknown.";
        public const string Kkk = "Syrinor surface values are invalid.";
        public const string Kkl = "Not a shop Syrinor.";
        public const string Kkp = "Bundled Syrinor is missing: ";
        public const string Kkq = "Bundled Syrinor texture is missing.";
        public const string Kkr = "Not a valid Syrinor item.";
        public const string Klk = "Texture must be a PNG or JPEG.";
        public const string Kll = "JPEG texture is invalid or too large.";
        public const string Klm = "PNG texture size is invalid.";
        public const string Kln = "Syrinor placement is invalid.";

        // Casting server refusal codes and their messages.
        public const string Klo = "insufficient_funds";
        public const string Klp = "You don't have enough to cast this.";
        public const string Klq = "fulfillment_pending";
        public const string Klr = "Your order was placed; the casting appears when it is ready.";
        public const string Kls = "price_changed";
        public const string Klt = "The price changed. Review it and try again.";
        public const string Klu = "terms_changed";
        public const string Klv = "The casting terms changed. Review them and try again.";
        public const string Klw = "rate_limited";
        public const string Klx = "too_many_requests";
        public const string Kly = "Too many casting requests. Try again in a minute.";
        public const string Klz = "casting_disabled";
        public const string KlA = "Casting is unavailable right now.";
        public const string KlB = "The casting request failed.";
        public const string KlC = "invalid_request";
        public const string KlD = "unauthorized";
        public const string KlE = "blurb_rejected";
        public const string KlF = "purchase_required";
        public const string KlG = "not_admin";
        public const string KlH = "duplicate_request";
        public const string KlI = "quote_expired";
        public const string KlJ = "account_changed";
    }
}
