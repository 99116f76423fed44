namespace ZenteVel
{
    /// <summary>
    /// Three print + price profiles — one per job kind — so an A4 doc, a slide deck and a
    /// photo set each keep their own settings and prices.
    /// </summary>
    public sealed class GroupProfiles
    {
        public PrintOptions A4 { get; set; }
        public PrintOptions Slides { get; set; }
        public PrintOptions Photos { get; set; }

        public PriceBook A4Prices { get; set; }
        public PriceBook SlidePrices { get; set; }
        public PriceBook PhotoPrices { get; set; }

        public GroupProfiles()
        {
            // Defaults: A4 1-up, slides 2-up, photos 2-up + horizontal join.
            A4 = new PrintOptions { Nup = 1 };
            Slides = new PrintOptions { Nup = 2 };
            Photos = new PrintOptions { Nup = 2, TwoPageLayout = "horizontal" };
        }

        public PrintOptions For(string kind)
        {
            // Matching is exact and case-sensitive; null, "A4" or any unknown kind falls back to
            // the A4 profile.
            return kind == "photos" ? Photos : (kind == "slides" ? Slides : A4);
        }

        public PriceBook PricesFor(string kind)
        {
            // Same fallback as For, but the result may be null, because price books get no
            // defaults and Normalize leaves missing ones unset.
            return kind == "photos" ? PhotoPrices : (kind == "slides" ? SlidePrices : A4Prices);
        }

        /// <summary>Sanitize — fill gaps and validate each profile.</summary>
        public void Normalize()
        {
            // Missing profiles get the same defaults as the constructor, so a partly filled
            // instance ends up matching a fresh one.
            if (A4 == null) A4 = new PrintOptions();
            if (Slides == null) Slides = new PrintOptions { Nup = 2 };
            A4.Validate(); Slides.Validate();
            if (Photos == null) Photos = new PrintOptions { Nup = 2, TwoPageLayout = "horizontal" };
            Photos.Validate();
            if (A4Prices != null) A4Prices.Validate();
            if (SlidePrices != null) SlidePrices.Validate();
            if (PhotoPrices != null) PhotoPrices.Validate();
        }
    }
}
