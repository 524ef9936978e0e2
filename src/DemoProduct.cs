using System;
using System.Collections.Generic;

namespace BellaDex
{
    /// <summary>
    /// Most string fields start empty, not null, so readers can test for empty without null checks.
    /// </summary>
    public class DemoProduct
    {
        public string Name;
        public string Category;
        public string CategoryKey;
        public string ProductUrl;
        public string UsageTags;
        public string DemoKind;
        public string UsbId;
        public string SwarmBenefits;
        public string SwarmTour;
        public bool SwarmDevice;
        public string Tagline;
        public string Platform;
        public string ImageFile;
        public string VideoFile;
        public string VideoGammeFile;
        public Dictionary<string, List<string>> Attributes;
        public string BackgroundFile;
        public AudioDemo[] AudioDemos;
        public string[] Highlights;
        public string[] Metrics;
        public bool IsActive;
        public string Placement;
        public int CategorySortOrder;
        public bool IsCustom;
        public string AdminKey;
        public double ProductScale;
        public double ProductX;
        public double ProductY;
        public double VideoOpacity;
        public bool MotionEnabled;
        public string MotionMode;
        public double MotionIntensity;
        public double MotionSeconds;
        public int DisplaySeconds;
        public bool PriceEnabled;
        public string PublicPrice;
        public string StorePrice;
        public bool ShowPublicPriceStrike;
        public bool DiscountEnabled;
        public string PriceStyle;

        /// <summary>
        /// This overload has no video and no audio demos. It passes an empty array so AudioDemos is
        /// never null.
        /// </summary>
        public DemoProduct(string name, string category, string tagline, string platform, string imageFile, string[] highlights, string[] metrics)
            : this(name, category, tagline, platform, imageFile, null, new AudioDemo[0], highlights, metrics)
        {
        }

        public DemoProduct(string name, string category, string tagline, string platform, string imageFile, string videoFile, AudioDemo[] audioDemos, string[] highlights, string[] metrics)
        {
            Name = name;
            Category = category;
            CategoryKey = "";
            ProductUrl = "";
            UsageTags = "";
            Tagline = tagline;
            Platform = platform;
            ImageFile = imageFile;
            VideoFile = videoFile;
            VideoGammeFile = "";
            // Attribute keys match regardless of case, so "Color" and "color" are the same entry.
            Attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            BackgroundFile = null;
            // A null audioDemos becomes an empty array. Highlights and Metrics are kept as given
            // and may be null.
            AudioDemos = audioDemos == null ? new AudioDemo[0] : audioDemos;
            Highlights = highlights;
            Metrics = metrics;
            IsActive = true;
            // New products start active, placed as "featured", with motion on and prices hidden.
            Placement = "featured";
            CategorySortOrder = 0;
            IsCustom = false;
            AdminKey = null;
            ProductScale = 1;
            ProductX = 0.08;
            ProductY = 0.34;
            VideoOpacity = 0.32;
            MotionEnabled = true;
            MotionMode = "floatZoom";
            MotionIntensity = 8;
            MotionSeconds = 5;
            // Zero display seconds is the default for new products.
            DisplaySeconds = 0;
            PriceEnabled = false;
            PublicPrice = "";
            StorePrice = "";
            ShowPublicPriceStrike = true;
            DiscountEnabled = true;
            // "inherit" is the default price style for new products.
            PriceStyle = "inherit";
        }
    }

    public class AudioDemo
    {
        public string Title { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }

        public AudioDemo(string title, string fileName, string description)
        {
            Title = title;
            FileName = fileName;
            Description = description;
        }
    }
}
