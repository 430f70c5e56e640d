using System.Collections.Generic;
using System.Linq;

namespace Konverter;

/// <summary>
/// A model of a CNC machine: one row of the catalog. Id is the stable key the UI works with
/// (a postprocessor can be shared by several models), Post is the postprocessor Id, OwnPost is
/// the Id of the model's own postprocessor, if it has one.
/// </summary>
public sealed record MachineModel(string Id, string Maker, string Model, string Title,
                                  string Logo, string Post,
                                  string Photo = "",              // photo file name
                                  string Link = "",               // product page (external link), may be empty
                                  string OwnPost = "",            // Id of the model's own postprocessor, may be empty
                                  bool NoM621 = false,
                                  bool NoG53 = false)
{
    /// <summary>
    /// Resolves Post through PostCatalog.Find on every read; the catalog entry is not cached in the
    /// record.
    /// </summary>
    public PostInfo Postprocessor => PostCatalog.Find(Post);

    /// <summary>
    /// Searches only PostCatalog.Own, so an OwnPost Id that names an open postprocessor gives null,
    /// as does an empty OwnPost.
    /// </summary>
    public PostInfo? OwnPostprocessor =>
        OwnPost != "" ? PostCatalog.Own.FirstOrDefault(p => p.Id == OwnPost) : null;
}

/// <summary>
/// The catalog of machine models; each model names its postprocessor.
/// </summary>
public static class MachineCatalog
{
    /// <summary>
    /// Ids must stay unique, since Find returns the first match. Two models here share the
    /// WeihongLabels postprocessor, so a postprocessor does not identify a single model.
    /// </summary>
    public static readonly IReadOnlyList<MachineModel> All = [
        new("kdt-kn-2710dl-label", "KDT", "KN-2710DL Label", "Обрабатывающий центр с ЧПУ KDT KN-2710DL Label",
            "kdt.png", "KDTDelta", "kdt-kn-2710dl-label.png",
            "https://ligamac.ru/oborudovanie/product/obrabatyvayushchiy-tsentr-s-chpu-kdt-kn-2710dl-label/",
            ""),
        new("nanxing-tpa", "Nanxing", "NCG3021", "Обрабатывающий центр с ЧПУ Nanxing NCG3021",
            "nanxing.png", "NanxingTPA", "nanxing-ncg3021.png",
            "https://nanxing.ru/catalog/nesting/ncg3021-obrabatyvayushchiy-tsentr-s-chpu/",
            ""),
        new("weihong-labels", "Beaver", "i-NEST BH PRO LAB", "Обрабатывающий центр с ЧПУ Beaver i-NEST BH PRO LAB",
            "beaver.png", "WeihongLabels", "beaver-i-nest-bh-pro-lab.png",
            "https://www.stanki.ru/catalog/obrabatyvayushchie_tsentry_nesting/obrabatyvayushchie_tsentry_s_chpu_s_avtomaticheskim_tolkatelem_beaver_i_nest_bh_pro_lab/",
            "BeaverOwn"),
        new("pmsk-da48p-2128", "PMSK", "DA48P-2128", "Обрабатывающий центр с ЧПУ PMSK DA48P-2128",
            "pmsk.png", "WeihongLabels", "pmsk-da48p-2128.png",
            "https://pmskrus.ru/da48p_2128",
            "", NoM621: true, NoG53: true),
    ];

    /// <summary>
    /// Null when no model has this Id; the match is exact and case-sensitive.
    /// </summary>
    public static MachineModel? Find(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// For a postprocessor shared by several models this returns the one listed first, e.g.
    /// WeihongLabels gives the Beaver model, never the PMSK one.
    /// </summary>
    public static MachineModel? ForPostprocessor(string postId)
    {
        // A null postId is searched as an empty string.
        var p = PostCatalog.Find(postId ?? "");
        // Compares against p.Id rather than postId, so the model is matched by the Id of the entry
        // PostCatalog.Find returns.
        return p is null ? null : All.FirstOrDefault(m => m.Post == p.Id);
    }
}
