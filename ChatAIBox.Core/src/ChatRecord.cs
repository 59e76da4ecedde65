/*
 * Declares immutable data records for stored chats: one flat ChatRecord holds every optional field
 * for a chat or message entry, nesting image attachments, search traces, cited sources and a
 * context summary that can point through SummaryPartial to separately stored text. The types carry
 * no behavior; code elsewhere fills and reads them.
 */
namespace ChatAIBox.Core;

/// <summary>클라이언트가 채우는 이미지 첨부(base64 dataUrl)</summary>
public sealed record ImageAttachment(
    string Id,
    string Name,
    string Mime,
    string DataUrl,
    int? Width = null,
    int? Height = null);

/// <summary>웹 검색·fetch 추적(도구가 채우고, 클라가 보낼 때 붙여 보낸다)</summary>
public sealed record SearchTrace(
    string Id,
    string Kind,
    string[] Queries,
    string Status,
    string? Url = null);

/// <summary>분할중 요약 — 요약은 모델 호출 결과라 청크마다 증분 저장</summary>
public sealed record SummaryPartial(string Id, string Rev, int Offset);

/// <summary>
/// 맥락 요약. Partial이 있으면 요약 본문은 별도 문서(summary:{chatId})이고
/// 이 레코드에는 참조+상태만 담긴다.
/// <para>하위 호환: 요약 본문이 이 레코드 자체(Partial=null)인 레거시 분할 요약과 과소 사용
/// 폐기본(INCOMPLETE)을 읽을 수 있어야 한다. 이 둘을 요약 문서 쪽으로 과거 이관하지 않은
/// 이유: 예전 요약을 통째 입력으로 다시 돌리면 6분 타임아웃 축적이
/// 그대로 재현되고, 요약 본문 존재=완료를 전제한 경로가 요약 문서 본체를 완료로 오판해
/// 대화를 망가뜨린다.</para>
/// </summary>
public sealed record ContextSummary(
    string Text,
    int Covered,
    string PrefixHash,
    SummaryPartial? Partial = null,
    bool Manual = false);

/// <summary>
/// 채팅 DB 단일 레코드 구조. 제목·모델 정보를 평문으로 둔다(암호화본은
/// 별도 민감 파일). CouchDB·자체 채팅 저장소가 같은 구조를 공유하므로 Infrastructure
/// 가 아닌 여기에 둔다.
/// </summary>
public sealed record ChatRecord
{
    /// <summary>
    /// Id, Rev and Type are required, so every object initializer must set them; all properties are
    /// init-only, so a changed record is made with a with-expression copy.
    /// </summary>
    public required string Id { get; init; }
    public required string Rev { get; init; }
    public required string Type { get; init; }
    /// <summary>
    /// Defaults to false when unset, so records that omit it read as not deleted.
    /// </summary>
    public bool Deleted { get; init; }
    public string? Title { get; init; }
    public long Created { get; init; }
    public string? ChatId { get; init; }
    public string? Role { get; init; }
    public string? Content { get; init; }
    public string? Reasoning { get; init; }
    public Source[]? Sources { get; init; }
    public ImageAttachment[]? Images { get; init; }
    public SearchTrace[]? Searches { get; init; }
    /// <summary>
    /// Nullable so that an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? Interrupted { get; init; }
    /// <summary>
    /// Null when the chat has no summary; a non-null value with Partial set carries only the
    /// reference and state.
    /// </summary>
    public ContextSummary? ContextSummary { get; init; }
    public string? ProviderId { get; init; }
    public string? Model { get; init; }
}
