/*
 * Data holders shared by the cover and render paths. TextItem describes one text layer, the Tpl
 * classes describe solid or gradient fills with offset stroke layers, RenderJob gathers everything
 * one render needs, and RenderResult reports the outcome. None of them contain logic.
 */
using System.Collections.Generic;

namespace VideoSplicerClient
{
    // ---- 与 tpl.php 使用的 .tpl 字段名一致 ----
    public class TextItem
    {
        /// <summary>
        /// Every default matches the fallback ParseCoverTexts applies, so a parsed item and a newly
        /// constructed one agree on fields the page omits.
        /// </summary>
        public string Content = "";
        public string Font = "msyh";
        public int Size = 100;
        public string Color = "#FFFFFF";
        public string Pos = "mc";
        public int Dx;
        public int Dy;
        public int Spacing;
        /// <summary>
        /// -1 is the value both the constructor and ParseCoverTexts use when no position is given.
        /// </summary>
        public double X = -1;
        public double Y = -1;
        /// <summary>
        /// ParseCoverTexts never sets this, so cover items keep 0.
        /// </summary>
        public double DisplaySeconds;
        public string Anim = "fade";
        public double AnimDur = 0.8;
        public string Outline = "border";
        public string OutlineColor = "#000000";
        public int OutlineWidth = 7;
        public string BoxColor = "#2F4F7F";
        public int BoxPadding = 10;
        public string Tpl = "";
        /// <summary>
        /// Stored as 0 or 1 rather than bool; the parser turns any non-zero input into 1.
        /// </summary>
        public int Enabled = 1;
    }

    public class TplFill
    {
        public string Type = "solid";   // solid | gradient
        public string Color = "#FFFFFF";
        public string Approx = "";
        /// <summary>
        /// Both arrays start empty rather than null, so their length can be read without a null
        /// check.
        /// </summary>
        public string[] Colors = new string[0];
        public double[] Percents = new double[0];
    }

    public class TplStroke
    {
        public double Width;
        public TplFill Fill = new TplFill();
    }

    public class TplLayer
    {
        public double Dx, Dy;
        /// <summary>
        /// Stroke has no initializer and stays null until assigned, unlike Fill.
        /// </summary>
        public TplStroke Stroke;
        public TplFill Fill = new TplFill();
    }

    public class TplStyle
    {
        public string Id = "";
        public string Name = "";
        public TplFill Fill = new TplFill();
        public List<TplLayer> Layers = new List<TplLayer>();
    }

    public class RenderJob
    {
        public int TaskId;
        public int Seq;
        public string FileName = "";
        public string WorkTitle = "";
        public bool KeepAudio;
        public List<string> ClipUrls = new List<string>();
        public List<List<TextItem>> ClipTexts = new List<List<TextItem>>();
        public List<SectionAudioEffect> ClipEffects = new List<SectionAudioEffect>();
        public string CoverImageUrl = "";
        public string CoverImageName = "";
        /// <summary>
        /// These equal the 1080x1920, 30 fps, CRF 20 target that MediaTool passes to
        /// Renderer.SetTarget together with the veryfast preset below.
        /// </summary>
        public int W = 1080, H = 1920, Fps = 30, Crf = 20;
        public string Preset = "veryfast";
        public double BgmVolume = 0.35;
        public List<TextItem> CoverTexts = new List<TextItem>();
        public List<TextItem> GlobalTexts = new List<TextItem>();
        public string BgmUrl = "";
        public string BgImageUrl = "";
        public string BgImageName = "";
        public double TtsVolume = 1.0;
        public List<TtsAudioClip> TtsClips = new List<TtsAudioClip>();
        public TtsSubtitleStyle TtsSubtitle = new TtsSubtitleStyle();
        public string TransitionType = "none";
        /// <summary>
        /// Only read when TransitionType is something other than "none".
        /// </summary>
        public double TransitionDurationSec = 0.5;
    }

    public class SectionAudioEffect
    {
        public int StartMs;
        public string Url = "";
        public string Name = "";
        public int Volume = 100;
    }

    public class TtsAudioClip
    {
        public int StartMs;
        public int DurationMs;
        public string Url = "";
        public string Text = "";
    }

    public class TtsSubtitleStyle
    {
        public bool Enabled = true;
        public string Font = "msyh";
        public int Size = 64;
        public string Color = "#FFFFFF";
        public string Outline = "#000000";
        public int OutlineWidth = 3;
        public bool Bold = true;
        public string Position = "bc";   // bl bc br
        public int Margin = 120;
    }

    public class RenderResult
    {
        public bool Ok;
        public string Message = "";
        public bool HasEmbeddedCover;
        public string LocalPath = "";
        public long SizeBytes;
        public double DurationSec;
    }
}
