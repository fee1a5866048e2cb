using SlidePress.Core;

namespace SlidePress.App;

internal static class WinWords
{
    public static void Add()
    {
        foreach (var pair in new[]
        {
            "Add files…|إضافة ملفات…", "Export|تصدير",
            "Open password for PDF output (optional)|كلمة مرور لفتح ملف PDF الناتج (اختيارية)",
            "Add files first.|أضف ملفات أولاً.",
            "Unsupported file type: %@|نوع ملف غير مدعوم: %@", "PPTX output needs a presentation.|إخراج PPTX يتطلب عرضاً تقديمياً.",
            "Invalid page range: %@|نطاق صفحات غير صالح: %@", "Exporting with Office…|التصدير عبر Office…",
            "%@ restored from the originals.|%@ استُعيدت من الأصول.",
            "The target of %@ was not reached; the smallest result is kept.|لم يُبلغ الحجم المستهدف %@؛ احتُفظ بأصغر نتيجة.",
            "Compression would not make this file smaller; the original content was kept.|الضغط لن يصغّر هذا الملف؛ احتُفظ بالمحتوى الأصلي.",
            "1 picture|صورة واحدة", "%d pictures|%d صور",
            "Pictures and vector content left untouched.|الصور والمحتوى المتجهي دون تغيير.",
            "No pictures; vector content untouched.|لا صور؛ المحتوى المتجهي دون تغيير.",
            "The picture is pixel-identical; lossless packing only.|الصورة مطابقة بكسلاً ببكسل؛ ضغط دون فقد فقط.",
            "All %d pictures pixel-identical; lossless packing only.|جميع الصور (%d) مطابقة بكسلاً ببكسل؛ ضغط دون فقد فقط.",
            "%@ resized to %d ppi without JPEG|%@ بدقة %d نقطة/بوصة دون JPEG",
            "%@ above %d ppi kept as-is (lossless resizing would be larger)|%@ فوق %d نقطة/بوصة كما هي (التصغير دون فقد أكبر)",
            "%@ untouched|%@ دون تغيير", "%@. Vectors untouched.|%@. المتجهات دون تغيير.", "%@ downsampled|%@ خُفّضت دقتها",
            "%@ re-encoded|%@ أعيد ترميزها", "%@ left as-is|%@ كما هي", "No pictures|لا صور",
        })
            Lang.Add(pair.Split('|')[0], pair.Split('|')[1]);
    }
}
