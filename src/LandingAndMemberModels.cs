/*
 * Plain data holders for a landing page and for member licensing, with public settable properties
 * and no logic beyond constructor defaults. LandingPageConfig holds page text and item lists,
 * MemberLicenseRecord holds one stored license, and AccessCheckResult carries the outcome of
 * checking access together with a copy of the license fields. The parameterless constructors and
 * public setters suit reflection-based serializers such as JavaScriptSerializer, whose namespace
 * is imported here.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;



namespace DordaNo
{
    /// <summary>
    /// Text fields are grouped by page section through their name prefixes; every string starts as
    /// null, so a renderer must cope with any field left unset.
    /// </summary>
    public class LandingPageConfig
    {
        public string PageTitle { get; set; }
        public string BrandTitle { get; set; }
        public string BrandSubtitle { get; set; }
        public string BrandLogoUrl { get; set; }
        public string HeaderCtaText { get; set; }
        public string HeroEyebrow { get; set; }
        public string HeroTitlePrefix { get; set; }
        public string HeroTitleHighlight { get; set; }
        public string HeroLead { get; set; }
        public string HeroWindowTitle { get; set; }
        public string HeroMediaCaption { get; set; }
        public string HeroImageUrl { get; set; }
        public string HeroVideoUrl { get; set; }
        public string HeroAssurance1 { get; set; }
        public string HeroAssurance2 { get; set; }
        public string HeroAssurance3 { get; set; }
        public string PromoBannerTitle { get; set; }
        public string PromoBannerSubtitle { get; set; }
        public string FacilitiesKicker { get; set; }
        public string FacilitiesTitle { get; set; }
        public string FacilitiesSubtitle { get; set; }
        public string GalleryKicker { get; set; }
        public string GalleryTitle { get; set; }
        public string GallerySubtitle { get; set; }
        public string JourneyKicker { get; set; }
        public string JourneyTitle { get; set; }
        public string JourneySubtitle { get; set; }
        public string VideoKicker { get; set; }
        public string VideoTitle { get; set; }
        public string VideoSubtitle { get; set; }
        public string YouTubeChannelUrl { get; set; }
        public string PricingKicker { get; set; }
        public string PricingTitle { get; set; }
        public string PricingSubtitle { get; set; }
        public string PricingBadgeText { get; set; }
        public string DownloadKicker { get; set; }
        public string DownloadTitle { get; set; }
        public string DownloadSubtitle { get; set; }
        public string DownloadBoxTitle { get; set; }
        public string DownloadBoxDesc { get; set; }
        public string DownloadFileUrl { get; set; }
        public string DownloadApkUrl { get; set; }
        public string DownloadSpecsOs { get; set; }
        public string DownloadSpecsFile { get; set; }
        public string DownloadApkSpecs { get; set; }
        public string LatestDesktopVersion { get; set; }
        public string LatestAndroidVersion { get; set; }
        public string UpdateNotes { get; set; }
        public string PanduanTitle { get; set; }
        public string PanduanLead { get; set; }
        public string PanduanAboutTitle { get; set; }
        public string PanduanAboutDesc { get; set; }
        public string FaqKicker { get; set; }
        public string FaqTitle { get; set; }
        public string FaqSubtitle { get; set; }
        public string FooterDescription { get; set; }
        public string CopyrightOwner { get; set; }
        public string SupportLabel { get; set; }
        public string CustomNoticeHtml { get; set; }
        /// <summary>
        /// The five lists of repeated page items are the only members given values at construction.
        /// </summary>
        public List<LandingFeatureItem> Facilities { get; set; }
        public List<LandingStepItem> JourneySteps { get; set; }
        public List<LandingImageItem> Images { get; set; }
        public List<LandingVideoItem> Videos { get; set; }
        public List<LandingFaqItem> Faqs { get; set; }

        /// <summary>
        /// Creating every list up front lets callers add to or enumerate them straight away, unless
        /// a setter later assigns null.
        /// </summary>
        public LandingPageConfig()
        {
            Facilities = new List<LandingFeatureItem>();
            JourneySteps = new List<LandingStepItem>();
            Images = new List<LandingImageItem>();
            Videos = new List<LandingVideoItem>();
            Faqs = new List<LandingFaqItem>();
        }
    }

    /// <summary>
    /// Stores one member's license; activation and expiry times are kept as strings, so parsing and
    /// comparing them is left to callers.
    /// </summary>
    public class MemberLicenseRecord
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string PlanId { get; set; }
        public string PlanName { get; set; }
        public string AllowedPlatform { get; set; }
        public string VerificationCode { get; set; }
        public string ActivatedAtUtc { get; set; }
        public string ExpiresAtUtc { get; set; }
        /// <summary>
        /// DeviceId and AndroidDeviceId are separate slots; DeviceId stays null by default while
        /// AndroidDeviceId starts empty, so a check for an unbound device must treat both null and
        /// empty as absent.
        /// </summary>
        public string DeviceId { get; set; }
        public string AndroidDeviceId { get; set; }
        public bool Active { get; set; }

        /// <summary>
        /// A record built without explicit values is already active, with plan id "lt", plan name
        /// "Lifetime" and platform "dual", so anything that creates one must override these to
        /// issue a narrower license.
        /// </summary>
        public MemberLicenseRecord()
        {
            Active = true;
            PlanId = "lt";
            PlanName = "Lifetime";
            AllowedPlatform = "dual";
            AndroidDeviceId = "";
        }
    }

    /// <summary>
    /// Repeats the license fields next to the check outcome (Verified, Reason, Message) and the
    /// derived DaysLeft and ExpiryDisplay; with no constructor, a fresh instance has Verified false
    /// and every string null.
    /// </summary>
    public class AccessCheckResult
    {
        public bool Verified { get; set; }
        public string Reason { get; set; }
        public string Message { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string PlanId { get; set; }
        public string PlanName { get; set; }
        public string AllowedPlatform { get; set; }
        public string VerificationCode { get; set; }
        public string ActivatedAtUtc { get; set; }
        public string ExpiresAtUtc { get; set; }
        /// <summary>
        /// Defaults to 0, so an unset result reads the same as zero days remaining unless Verified
        /// or ExpiresAtUtc is checked as well.
        /// </summary>
        public int DaysLeft { get; set; }
        public string ExpiryDisplay { get; set; }
        public string DeviceId { get; set; }
        public string AndroidDeviceId { get; set; }
    }
}
