// Stand-in for TemplateMatchLib.dll (the native matcher TemplateMatchNative P/Invokes; not in the repository):
// rotated template matching by normalised cross-correlation on an image pyramid, written on Debian's OpenCV.
// Coarse search over all angles on the top pyramid level, refinement level by level, overlap suppression at the end.
// Template files are decoded with stb_image (compiled in): OpenCV's imgcodecs would share libpng with OpenCvSharp's
// runtime in the same process, which exports its own libpng and breaks it.
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>
#define STB_IMAGE_IMPLEMENTATION
#define STB_IMAGE_STATIC
#include <stb/stb_image.h>
#include <algorithm>
#include <chrono>
#include <cmath>
#include <cstdio>
#include <cstring>
#include <vector>

extern "C" {

struct TM_Params
{
    double Score;
    double ToleranceAngle;
    double MaxOverlap;
    int MaxCount;
    int MinReduceArea;
    int UseSIMD;
    int UseSubPixel;
};

struct TM_Result
{
    double CenterX, CenterY, Angle, Score;
    double LtX, LtY, RtX, RtY, RbX, RbY, LbX, LbY;
};

}

namespace
{
struct Matcher
{
    cv::Mat pattern;       // 8-bit gray template
    double lastTime = 0;   // ms
};

struct Candidate
{
    cv::Point2d center;    // in the pyramid level's coordinates
    double angle;          // degrees, counter-clockwise rotation of the object
    double score;
};

const char kMagic[4] = {'T', 'M', 'L', '1'};

int LayerCount(const cv::Mat& tpl, int minReduceArea)
{
    int layers = 0;
    int w = tpl.cols, h = tpl.rows;
    while ((w / 2) * (h / 2) >= std::max(minReduceArea, 16) && w / 2 >= 4 && h / 2 >= 4)
    {
        w /= 2; h /= 2; ++layers;
    }
    return layers;
}

double AngleStep(const cv::Mat& tpl)
{
    return std::atan(2.0 / std::max(tpl.cols, tpl.rows)) * 180.0 / CV_PI;
}

// Best score of the upright template in the source rotated by -angle around center, searched in a window of
// +-radius pixels; updates center to the best position found (source coordinates).
double MatchAt(const cv::Mat& src, const cv::Mat& tpl, cv::Point2d& center, double angle, int radius, bool subPixel)
{
    const int pw = tpl.cols + 2 * radius, ph = tpl.rows + 2 * radius;
    cv::Mat rot = cv::getRotationMatrix2D(cv::Point2f((float)center.x, (float)center.y), -angle, 1.0);
    rot.at<double>(0, 2) += pw / 2.0 - center.x;
    rot.at<double>(1, 2) += ph / 2.0 - center.y;
    cv::Mat patch;
    cv::warpAffine(src, patch, rot, cv::Size(pw, ph), cv::INTER_LINEAR, cv::BORDER_CONSTANT, cv::Scalar(0));
    cv::Mat score;
    cv::matchTemplate(patch, tpl, score, cv::TM_CCOEFF_NORMED);
    double maxVal;
    cv::Point maxLoc;
    cv::minMaxLoc(score, nullptr, &maxVal, nullptr, &maxLoc);
    cv::Point2d loc(maxLoc.x, maxLoc.y);
    if (subPixel)
    {
        auto peak = [&](int x, int y) { return (double)score.at<float>(y, x); };
        if (maxLoc.x > 0 && maxLoc.x < score.cols - 1)
        {
            double l = peak(maxLoc.x - 1, maxLoc.y), c = peak(maxLoc.x, maxLoc.y), r = peak(maxLoc.x + 1, maxLoc.y);
            double d = l - 2 * c + r;
            if (d < 0) loc.x += 0.5 * (l - r) / d;
        }
        if (maxLoc.y > 0 && maxLoc.y < score.rows - 1)
        {
            double t = peak(maxLoc.x, maxLoc.y - 1), c = peak(maxLoc.x, maxLoc.y), b = peak(maxLoc.x, maxLoc.y + 1);
            double d = t - 2 * c + b;
            if (d < 0) loc.y += 0.5 * (t - b) / d;
        }
    }
    // patch centre of the found template -> source coordinates through the inverse rotation
    cv::Point2d pc(loc.x + tpl.cols / 2.0, loc.y + tpl.rows / 2.0);
    cv::Mat inv;
    cv::invertAffineTransform(rot, inv);
    center.x = inv.at<double>(0, 0) * pc.x + inv.at<double>(0, 1) * pc.y + inv.at<double>(0, 2);
    center.y = inv.at<double>(1, 0) * pc.x + inv.at<double>(1, 1) * pc.y + inv.at<double>(1, 2);
    return maxVal;
}

// Coarse search on the top level: the whole source is rotated for each angle; peaks above minScore are kept.
std::vector<Candidate> CoarseSearch(const cv::Mat& src, const cv::Mat& tpl, double tolerance, double minScore, int maxPerAngle)
{
    std::vector<Candidate> found;
    if (src.cols < tpl.cols || src.rows < tpl.rows) return found;
    const double step = AngleStep(tpl);
    const cv::Point2f c(src.cols / 2.0f, src.rows / 2.0f);
    const int n = tolerance <= 0 ? 0 : (int)std::ceil(tolerance / step);
    for (int i = -n; i <= n; ++i)
    {
        double angle = n == 0 ? 0 : std::clamp(i * step, -tolerance, tolerance);
        cv::Mat rot = cv::getRotationMatrix2D(c, -angle, 1.0);
        double rad = angle * CV_PI / 180.0, cs = std::fabs(std::cos(rad)), sn = std::fabs(std::sin(rad));
        int bw = (int)std::ceil(src.cols * cs + src.rows * sn), bh = (int)std::ceil(src.cols * sn + src.rows * cs);
        rot.at<double>(0, 2) += (bw - src.cols) / 2.0;
        rot.at<double>(1, 2) += (bh - src.rows) / 2.0;
        cv::Mat rotated;
        cv::warpAffine(src, rotated, rot, cv::Size(bw, bh), cv::INTER_LINEAR, cv::BORDER_CONSTANT, cv::Scalar(0));
        if (rotated.cols < tpl.cols || rotated.rows < tpl.rows) continue;
        cv::Mat score;
        cv::matchTemplate(rotated, tpl, score, cv::TM_CCOEFF_NORMED);
        cv::Mat inv;
        cv::invertAffineTransform(rot, inv);
        for (int k = 0; k < maxPerAngle; ++k)
        {
            double maxVal;
            cv::Point maxLoc;
            cv::minMaxLoc(score, nullptr, &maxVal, nullptr, &maxLoc);
            if (maxVal < minScore) break;
            cv::Point2d pc(maxLoc.x + tpl.cols / 2.0, maxLoc.y + tpl.rows / 2.0);
            cv::Point2d sc(inv.at<double>(0, 0) * pc.x + inv.at<double>(0, 1) * pc.y + inv.at<double>(0, 2),
                           inv.at<double>(1, 0) * pc.x + inv.at<double>(1, 1) * pc.y + inv.at<double>(1, 2));
            found.push_back({sc, angle, maxVal});
            cv::Rect block(maxLoc.x - tpl.cols / 2, maxLoc.y - tpl.rows / 2, tpl.cols, tpl.rows);
            score(block & cv::Rect(0, 0, score.cols, score.rows)).setTo(-1);
        }
    }
    return found;
}

cv::RotatedRect Box(const Candidate& c, const cv::Mat& tpl)
{
    // cv::RotatedRect angles are clockwise in image coordinates
    return cv::RotatedRect(cv::Point2f((float)c.center.x, (float)c.center.y),
                           cv::Size2f((float)tpl.cols, (float)tpl.rows), (float)-c.angle);
}

double Overlap(const Candidate& a, const Candidate& b, const cv::Mat& tpl)
{
    std::vector<cv::Point2f> region;
    if (cv::rotatedRectangleIntersection(Box(a, tpl), Box(b, tpl), region) == cv::INTERSECT_NONE || region.size() < 3)
        return 0;
    std::vector<cv::Point2f> hull;
    cv::convexHull(region, hull);
    return cv::contourArea(hull) / ((double)tpl.cols * tpl.rows);
}

// Keeps the best of candidates overlapping more than maxOverlap.
std::vector<Candidate> Suppress(std::vector<Candidate> cands, const cv::Mat& tpl, double maxOverlap)
{
    std::sort(cands.begin(), cands.end(), [](const Candidate& a, const Candidate& b) { return a.score > b.score; });
    std::vector<Candidate> kept;
    for (const auto& c : cands)
    {
        bool clash = false;
        for (const auto& k : kept)
            if (Overlap(c, k, tpl) > maxOverlap) { clash = true; break; }
        if (!clash) kept.push_back(c);
    }
    return kept;
}
}

extern "C" {

void* TM_Create() { return new Matcher(); }

void TM_Destroy(void* handle) { delete static_cast<Matcher*>(handle); }

int TM_LearnPattern(void* handle, const unsigned char* data, int width, int height, int step)
{
    if (!handle || !data || width < 4 || height < 4) return -1;
    cv::Mat view(height, width, CV_8UC1, const_cast<unsigned char*>(data), (size_t)step);
    static_cast<Matcher*>(handle)->pattern = view.clone();
    return 0;
}

int TM_LearnPatternFromFile(void* handle, const char* filePath)
{
    if (!handle || !filePath) return -1;
    int w = 0, h = 0, channels = 0;
    unsigned char* pixels = stbi_load(filePath, &w, &h, &channels, 1);
    if (!pixels) return -1;
    int rc = TM_LearnPattern(handle, pixels, w, h, w);
    stbi_image_free(pixels);
    return rc;
}

int TM_Match(void* handle, const unsigned char* srcData, int srcWidth, int srcHeight, int srcStep,
             TM_Params* param, TM_Result* results, int maxResults)
{
    auto* m = static_cast<Matcher*>(handle);
    if (!m || m->pattern.empty() || !srcData || !param || !results || maxResults <= 0) return -1;
    auto start = std::chrono::steady_clock::now();
    cv::Mat src(srcHeight, srcWidth, CV_8UC1, const_cast<unsigned char*>(srcData), (size_t)srcStep);

    const int layers = LayerCount(m->pattern, param->MinReduceArea);
    std::vector<cv::Mat> srcPyr, tplPyr;
    cv::buildPyramid(src, srcPyr, layers);
    cv::buildPyramid(m->pattern, tplPyr, layers);

    const double tolerance = std::clamp(param->ToleranceAngle, 0.0, 180.0);
    const double topScore = param->Score * std::pow(0.9, layers);
    const int wanted = std::max(1, std::min(param->MaxCount, maxResults));
    auto cands = CoarseSearch(srcPyr[layers], tplPyr[layers], tolerance, topScore, wanted + 4);
    cands = Suppress(cands, tplPyr[layers], 0.5);
    if ((int)cands.size() > wanted * 4 + 8) cands.resize(wanted * 4 + 8);

    // refine each candidate down to the full resolution
    for (auto& c : cands)
    {
        for (int l = layers - 1; l >= 0; --l)
        {
            c.center *= 2.0;
            const cv::Mat& tpl = tplPyr[l];
            const double step = AngleStep(tpl);
            const double span = AngleStep(tplPyr[l + 1]);
            std::vector<double> angles;
            if (tolerance <= 0) angles.push_back(0);
            else
                for (int k = -(int)std::ceil(span / step); k <= (int)std::ceil(span / step); ++k)
                    angles.push_back(std::clamp(c.angle + k * step, -tolerance, tolerance));
            Candidate best = c;
            best.score = -2;
            for (double a : angles)
            {
                cv::Point2d p = c.center;
                double s = MatchAt(srcPyr[l], tpl, p, a, 3, false);
                if (s > best.score) best = {p, a, s};
            }
            c = best;
        }
        cv::Point2d p = c.center;
        c.score = MatchAt(src, m->pattern, p, c.angle, 2, param->UseSubPixel != 0);
        c.center = p;
    }

    std::vector<Candidate> good;
    for (const auto& c : cands)
        if (c.score >= param->Score) good.push_back(c);
    good = Suppress(good, m->pattern, param->MaxOverlap);

    const int n = std::min((int)good.size(), wanted);
    const double w = m->pattern.cols, h = m->pattern.rows;
    for (int i = 0; i < n; ++i)
    {
        const auto& c = good[i];
        const double rad = c.angle * CV_PI / 180.0, cs = std::cos(rad), sn = std::sin(rad);
        // corner (dx, dy) of the upright template, rotated counter-clockwise on screen (y axis down)
        auto corner = [&](double dx, double dy, double& x, double& y)
        {
            x = c.center.x + dx * cs + dy * sn;
            y = c.center.y - dx * sn + dy * cs;
        };
        TM_Result& r = results[i];
        r.CenterX = c.center.x;
        r.CenterY = c.center.y;
        r.Angle = c.angle;
        r.Score = c.score;
        corner(-w / 2, -h / 2, r.LtX, r.LtY);
        corner(w / 2, -h / 2, r.RtX, r.RtY);
        corner(w / 2, h / 2, r.RbX, r.RbY);
        corner(-w / 2, h / 2, r.LbX, r.LbY);
    }
    m->lastTime = std::chrono::duration<double, std::milli>(std::chrono::steady_clock::now() - start).count();
    return n;
}

double TM_GetLastMatchTime(void* handle) { return handle ? static_cast<Matcher*>(handle)->lastTime : 0; }

int TM_GetTemplateInfo(void* handle, int* width, int* height, int* pyramidLayers)
{
    auto* m = static_cast<Matcher*>(handle);
    if (!m || m->pattern.empty()) return -1;
    *width = m->pattern.cols;
    *height = m->pattern.rows;
    *pyramidLayers = LayerCount(m->pattern, 256) + 1;
    return 0;
}

// Model file: "TML1", width, height (int32), then the template's rows.
int TM_SaveModel(void* handle, const char* filePath)
{
    auto* m = static_cast<Matcher*>(handle);
    if (!m || m->pattern.empty() || !filePath) return -1;
    FILE* f = std::fopen(filePath, "wb");
    if (!f) return -1;
    int size[2] = {m->pattern.cols, m->pattern.rows};
    bool ok = std::fwrite(kMagic, 1, 4, f) == 4 && std::fwrite(size, sizeof(int), 2, f) == 2;
    for (int y = 0; ok && y < m->pattern.rows; ++y)
        ok = std::fwrite(m->pattern.ptr(y), 1, m->pattern.cols, f) == (size_t)m->pattern.cols;
    return std::fclose(f) == 0 && ok ? 0 : -1;
}

int TM_LoadModel(void* handle, const char* filePath)
{
    auto* m = static_cast<Matcher*>(handle);
    if (!m || !filePath) return -1;
    FILE* f = std::fopen(filePath, "rb");
    if (!f) return -1;
    char magic[4];
    int size[2];
    bool ok = std::fread(magic, 1, 4, f) == 4 && std::memcmp(magic, kMagic, 4) == 0 &&
              std::fread(size, sizeof(int), 2, f) == 2 && size[0] >= 4 && size[1] >= 4 && size[0] < 65536 && size[1] < 65536;
    cv::Mat img;
    if (ok)
    {
        img.create(size[1], size[0], CV_8UC1);
        for (int y = 0; ok && y < img.rows; ++y)
            ok = std::fread(img.ptr(y), 1, img.cols, f) == (size_t)img.cols;
    }
    std::fclose(f);
    if (!ok) return -1;
    m->pattern = img;
    return 0;
}

}
