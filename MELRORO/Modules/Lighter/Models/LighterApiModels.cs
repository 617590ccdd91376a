using System.Text.Json.Serialization;

namespace MELRORO.Modules.Lighter.Models;

// ============================================================
// 거래내역 API (/api/v1/trades) 응답 모델
// ============================================================

/// <summary>
/// 거래내역 API 응답. code=200이 성공. code≠200이면 trades는 빈 리스트.
/// </summary>
public sealed record LighterTradesResponse
{
    /// <summary>200=성공, 그 외=오류 또는 API 조회 불가.</summary>
    [JsonPropertyName("code")]  public int             Code   { get; set; }
    /// <summary>체결 내역 목록. code≠200이면 빈 리스트.</summary>
    [JsonPropertyName("trades")] public List<LighterTrade> Trades { get; set; } = [];
}

/// <summary>개별 거래 체결 내역.</summary>
public sealed record LighterTrade
{
    /// <summary>거래 고유 ID.</summary>
    [JsonPropertyName("trade_id")]            public long   TradeId        { get; set; }
    /// <summary>온체인 트랜잭션 해시.</summary>
    [JsonPropertyName("tx_hash")]             public string TxHash         { get; set; } = string.Empty;

    /// <summary>
    /// 거래 유형(문자열).
    /// "trade"(일반), "liquidation"(강제청산), "deleverage"(디레버리징).
    /// </summary>
    [JsonPropertyName("type")]                public string Type           { get; set; } = string.Empty;

    /// <summary>마켓 ID. order_books의 market_id와 대응.</summary>
    [JsonPropertyName("market_id")]           public int    MarketId       { get; set; }

    /// <summary>체결 수량. Instruments의 size_decimals에 따라 길이가 결정됨.</summary>
    [JsonPropertyName("size")]                public string Size           { get; set; } = string.Empty;
    /// <summary>체결 가격. Instruments의 price_decimals에 따라 길이가 결정됨.</summary>
    [JsonPropertyName("price")]               public string Price          { get; set; } = string.Empty;
    /// <summary>체결 금액 (USD). quote 계산용.</summary>
    [JsonPropertyName("usd_amount")]          public string UsdAmount      { get; set; } = string.Empty;

    /// <summary>ask(매도) 측 주문 ID.</summary>
    [JsonPropertyName("ask_id")]              public long   AskId          { get; set; }
    /// <summary>bid(매수) 측 주문 ID.</summary>
    [JsonPropertyName("bid_id")]              public long   BidId          { get; set; }

    /// <summary>ask 측 계정에 따르는 클라이언트 주문 ID. 0=시스템이 발행한 주문.</summary>
    [JsonPropertyName("ask_client_id")]       public long   AskClientId    { get; set; }
    /// <summary>bid 측 계정에 따르는 클라이언트 주문 ID. 0=시스템이 발행한 주문.</summary>
    [JsonPropertyName("bid_client_id")]       public long   BidClientId    { get; set; }

    /// <summary>ask 측 계정 인덱스.</summary>
    [JsonPropertyName("ask_account_id")]      public long   AskAccountId   { get; set; }
    /// <summary>bid 측 계정 인덱스.</summary>
    [JsonPropertyName("bid_account_id")]      public long   BidAccountId   { get; set; }

    /// <summary>ask 측이 메이커(true) / bid 측이 메이커(false).</summary>
    [JsonPropertyName("is_maker_ask")]        public bool   IsMakerAsk     { get; set; }

    /// <summary>거래가 온체인 블록에 포함된 블록 높이.</summary>
    [JsonPropertyName("block_height")]        public long   BlockHeight    { get; set; }
    /// <summary>거래 체결 Unix 타임스탬프(밀리초).</summary>
    [JsonPropertyName("timestamp")]           public long   Timestamp      { get; set; }

    /// <summary>테이커 체결 전 포지션 수량 (CloseAll 시 심볼 포지션 합계 검증용).</summary>
    [JsonPropertyName("taker_position_size_before")]      public string TakerPositionSizeBefore {get;set;}  = string.Empty;
    /// <summary>테이커 체결 전 진입 당시 USD 기준 예상 가격 (포지션 방향성 확인용).</summary>
    [JsonPropertyName("taker_entry_quote_before")]        public string TakerEntryQuoteBefore   {get;set;}  = string.Empty;
    /// <summary>테이커 체결 전 초기 증거금 비율 (레버리지 확인용).</summary>
    [JsonPropertyName("taker_initial_margin_fraction_before")] public int TakerInitialMarginFractionBefore{get;set;}
    /// <summary>이 체결로 테이커의 포지션 방향이 뒤집혔는지 (Long→Short 또는 반대).</summary>
    [JsonPropertyName("taker_position_sign_changed")]     public bool  TakerPositionSignChanged  { get; set; }
    /// <summary>메이커 수수료.</summary>
    [JsonPropertyName("maker_fee")]                        public long  MakerFee                  { get; set; }
    /// <summary>메이커 체결 전 포지션 수량.</summary>
    [JsonPropertyName("maker_position_size_before")]       public string MakerPositionSizeBefore  {get;set;}  = string.Empty;
    /// <summary>메이커 체결 전 진입 당시 USD 기준 예상 가격.</summary>
    [JsonPropertyName("maker_entry_quote_before")]         public string MakerEntryQuoteBefore    {get;set;}  = string.Empty;
    /// <summary>메이커 체결 전 초기 증거금 비율 (레버리지 확인용).</summary>
    [JsonPropertyName("maker_initial_margin_fraction_before")] public int MakerInitialMarginFractionBefore{get;set;}

    /// <summary>거래 시점의 서버 타임스탬프(밀리초).</summary>
    [JsonPropertyName("transaction_time")] public long TransactionTime { get; set; }
}

/// <summary>Reply of /api/v1/sendTx. code=200 is success.</summary>
public sealed record LighterTradeResponse
{
    [JsonPropertyName("code")]                        public int    Code          { get; set; }
    [JsonPropertyName("message")]                     public string Message       { get; set; } = string.Empty;
    [JsonPropertyName("tx_hash")]                     public string Hash          { get; set; } = string.Empty;
    [JsonPropertyName("predicted_execution_time_ms")] public long   ExecutionTime { get; set; }
}

/// <summary>One open position of an account (/api/v1/account); sign 1 = long, -1 = short.</summary>
public sealed record LighterPosition
{
    [JsonPropertyName("market_id")]       public int    MarketId      { get; set; }
    [JsonPropertyName("symbol")]          public string Symbol        { get; set; } = string.Empty;
    [JsonPropertyName("sign")]            public int    Sign          { get; set; }
    [JsonPropertyName("position")]        public string Position      { get; set; } = string.Empty;
    [JsonPropertyName("avg_entry_price")] public string AvgEntryPrice { get; set; } = string.Empty;
}

/// <summary>Reply of /api/v1/account?by=index&amp;value=N.</summary>
public sealed record LighterAccountResponse
{
    [JsonPropertyName("accounts")] public List<LighterAccount> Accounts { get; set; } = [];
}

public sealed record LighterAccount
{
    [JsonPropertyName("account_index")] public long                  AccountIndex { get; set; }
    [JsonPropertyName("positions")]     public List<LighterPosition> Positions    { get; set; } = [];
}
