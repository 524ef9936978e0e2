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

    /// <summary>
    /// A product family as the hub or the admin describes it for the category home.
    /// CompareMetrics lists the comparator's metric labels, separated by commas.
    /// </summary>
    public class CategoryRef
    {
        public string Key;
        public string Name;
        public string ImageFile;
        public int Order;
        public bool Enabled;
        public string CompareMetrics;
    }

    /// <summary>
    /// An attribute of the recommender and comparator. Kind is "single" or "multi"; Values keep
    /// their order, and ValueLabels gives each value its display label.
    /// </summary>
    public class AttributeRef
    {
        public string Key;
        public string Label;
        public string Kind;
        public int Order;
        public string AskLabel;
        public int AskOrder;
        public double Weight = 1.0;
        public List<string> Values = new List<string>();
        public Dictionary<string, string> ValueLabels = new Dictionary<string, string>();
    }

    /// <summary>
    /// One ranked product of the recommendation quiz, with the answer keys it matched.
    /// </summary>
    public class RecoResult
    {
        public DemoProduct Product;
        public double Score;
        public List<string> Matched = new List<string>();
    }

    /// <summary>
    /// A device card of the Swarm simulator. ImageFile is a file of the image folder, or "".
    /// </summary>
    public class SwarmSimDevice
    {
        public string Name;
        public string ImageFile = "";
        public string CategoryKey = "";
        public bool Connected;
    }

    /// <summary>
    /// A connected device matched to a catalogue product, by USB id or by HID name.
    /// </summary>
    public class SwarmDeviceMatch
    {
        public string ProductName;
        public string UsbId;
        public string DeviceLabel;
    }

    /// <summary>
    /// One screen of a product's Swarm tour, with its markers. ImageFile is a file of
    /// data\assets\swarm, or "" (the text format is described at MainWindow.ParseSwarmTour).
    /// </summary>
    public class SwarmTourScreen
    {
        public string Title = "";
        public string ImageFile = "";
        public List<SwarmTourMarker> Markers = new List<SwarmTourMarker>();
    }

    /// <summary>
    /// A marker on a tour screen. X and Y are fractions of the screen; Description is never null.
    /// </summary>
    public class SwarmTourMarker
    {
        public string Label = "";
        public string Description = "";
        public double X;
        public double Y;
    }
}
