// Stands in for the Lighter exchange's native signer "lighter-signer" (the exchange's Go c-shared library, not served
// here), with the nine exports LighterSignerNative (MELRORO/Modules/Lighter/LighterSignerNative.cs) declares.
// It signs nothing: each Sign* returns the transaction's fields as JSON, without a signature, for the stand-in venue
// (stubs/Venues/LighterVenue.cs) to act on. Every string it returns is malloc'd; .NET frees it.
#include <ctype.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { uint8_t TxType; char *TxInfo, *TxHash, *MessageToSign, *Err; } SignedTxResponse;
typedef struct { char *PrivateKey, *PublicKey, *Err; } ApiKeyResponse;
typedef struct { char *Str, *Err; } StrOrErr;

enum { TxTypeWithdraw = 13, TxTypeCreateOrder = 14, TxTypeCancelOrder = 15, TxTypeModifyOrder = 17 };

#define MaxClients 16
// The clients CreateClient made, by API key and account; nextNonce follows the last transaction signed.
static struct { int apiKeyIndex; long long accountIndex; long long nextNonce; } clients[MaxClients];
static int clientCount;

static char *format(const char *fmt, ...)
{
    va_list args;
    va_start(args, fmt);
    int length = vsnprintf(NULL, 0, fmt, args);
    va_end(args);
    char *text = malloc(length + 1);
    va_start(args, fmt);
    vsnprintf(text, length + 1, fmt, args);
    va_end(args);
    return text;
}

static int findClient(int apiKeyIndex, long long accountIndex)
{
    for (int i = 0; i < clientCount; i++)
        if (clients[i].apiKeyIndex == apiKeyIndex && clients[i].accountIndex == accountIndex) return i;
    return -1;
}

static char *noClient(int apiKeyIndex, long long accountIndex)
{
    return format("client is not created for api key %d, account %lld", apiKeyIndex, accountIndex);
}

char *CreateClient(const char *url, const char *privateKey, int chainId, int apiKeyIndex, long long accountIndex)
{
    // An API private key is 40 bytes of hex, with or without 0x.
    const char *hex = privateKey && strncmp(privateKey, "0x", 2) == 0 ? privateKey + 2 : privateKey;
    size_t length = hex ? strlen(hex) : 0;
    for (size_t i = 0; i < length; i++)
        if (!isxdigit((unsigned char)hex[i])) return format("invalid private key: not hex");
    if (length != 80) return format("invalid private key length: expected 40 bytes, got %zu hex digits", length);
    if (!url || !*url) return format("url is empty");
    int i = findClient(apiKeyIndex, accountIndex);
    if (i < 0)
    {
        if (clientCount == MaxClients) return format("too many clients");
        i = clientCount++;
    }
    clients[i].apiKeyIndex = apiKeyIndex;
    clients[i].accountIndex = accountIndex;
    clients[i].nextNonce = -1;
    return NULL;
}

char *CheckClient(int apiKeyIndex, long long accountIndex)
{
    return findClient(apiKeyIndex, accountIndex) < 0 ? noClient(apiKeyIndex, accountIndex) : NULL;
}

long long GetNonce(int apiKeyIndex, long long accountIndex)
{
    int i = findClient(apiKeyIndex, accountIndex);
    return i < 0 ? -1 : clients[i].nextNonce;
}

ApiKeyResponse GetApiKey(int apiKeyIndex, long long accountIndex)
{
    ApiKeyResponse response = {0};
    response.Err = format("the signer stand-in makes no API keys (api key %d, account %lld)", apiKeyIndex, accountIndex);
    return response;
}

// Wraps a transaction's own fields (malloc'd, freed here) with its account, key and nonce.
static SignedTxResponse transaction(uint8_t txType, char *fields, long long nonce, int apiKeyIndex, long long accountIndex)
{
    SignedTxResponse response = {0};
    int i = findClient(apiKeyIndex, accountIndex);
    if (i < 0)
        response.Err = noClient(apiKeyIndex, accountIndex);
    else
    {
        clients[i].nextNonce = nonce + 1;
        response.TxType = txType;
        response.TxInfo = format("{\"AccountIndex\":%lld,\"ApiKeyIndex\":%d,%s,\"Nonce\":%lld}",
                                 accountIndex, apiKeyIndex, fields, nonce);
        uint64_t hash = 14695981039346656037ull;   // FNV-1a of the transaction text
        for (const char *c = response.TxInfo; *c; c++) hash = (hash ^ (unsigned char)*c) * 1099511628211ull;
        response.TxHash = format("%016llx", (unsigned long long)hash);
    }
    free(fields);
    return response;
}

SignedTxResponse SignCreateOrder(int marketIndex, long long clientOrderIndex, long long baseAmount, int price, int isAsk,
                                 int orderType, int timeInForce, int reduceOnly, int triggerPrice, long long orderExpiry,
                                 long long nonce, int apiKeyIndex, long long accountIndex)
{
    return transaction(TxTypeCreateOrder, format("\"MarketIndex\":%d,\"ClientOrderIndex\":%lld,\"BaseAmount\":%lld,"
        "\"Price\":%d,\"IsAsk\":%d,\"Type\":%d,\"TimeInForce\":%d,\"ReduceOnly\":%d,\"TriggerPrice\":%d,\"OrderExpiry\":%lld",
        marketIndex, clientOrderIndex, baseAmount, price, isAsk, orderType, timeInForce, reduceOnly, triggerPrice,
        orderExpiry), nonce, apiKeyIndex, accountIndex);
}

SignedTxResponse SignCancelOrder(int marketIndex, long long orderIndex, long long nonce, int apiKeyIndex, long long accountIndex)
{
    return transaction(TxTypeCancelOrder, format("\"MarketIndex\":%d,\"Index\":%lld", marketIndex, orderIndex),
                       nonce, apiKeyIndex, accountIndex);
}

SignedTxResponse SignModifyOrder(int marketIndex, long long index, long long baseAmount, long long price,
                                 long long triggerPrice, long long nonce, int apiKeyIndex, long long accountIndex)
{
    return transaction(TxTypeModifyOrder, format("\"MarketIndex\":%d,\"Index\":%lld,\"BaseAmount\":%lld,\"Price\":%lld,"
        "\"TriggerPrice\":%lld", marketIndex, index, baseAmount, price, triggerPrice), nonce, apiKeyIndex, accountIndex);
}

SignedTxResponse SignWithdraw(long long amount, long long orderExpiry, long long nonce, int apiKeyIndex, long long accountIndex)
{
    return transaction(TxTypeWithdraw, format("\"USDCAmount\":%lld,\"ExpiredAt\":%lld", amount, orderExpiry),
                       nonce, apiKeyIndex, accountIndex);
}

// The token is "deadline:account:apiKey:signature"; the stand-in's signature part is the word "unsigned".
StrOrErr CreateAuthToken(long long deadline, int apiKeyIndex, long long accountIndex)
{
    StrOrErr result = {0};
    if (findClient(apiKeyIndex, accountIndex) < 0) result.Err = noClient(apiKeyIndex, accountIndex);
    else if (deadline <= time(NULL)) result.Err = format("deadline %lld has passed", deadline);
    else result.Str = format("%lld:%lld:%d:unsigned", deadline, accountIndex, apiKeyIndex);
    return result;
}
