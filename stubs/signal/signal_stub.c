/*
 * Stand-in for the native library cyrilix_signal_wasm (libsignal behind a C ABI), which is not
 * served anywhere. It is NOT the Signal protocol: no ratchet, no prekey use, no forward secrecy.
 * It exports the functions that CyriLix.Client/src/Signal/SignalNative.cs declares, so that the
 * client's encryption paths run here:
 *   - a client is an X25519 identity key pair, a registration id and a table of sessions
 *     (address -> the peer's identity public key);
 *   - encrypt seals a plaintext to the peer's identity key: an ephemeral X25519 key, a key derived
 *     from the shared secret with SHA-256, and AES-256-GCM;
 *   - decrypt opens what was sealed to this client's identity key and fails for anything else.
 * Built with: gcc -shared -fPIC -o libcyrilix_signal_wasm.so signal_stub.c -lcrypto
 */
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint8_t *ptr; size_t len; } Buf;

typedef struct { char *addr; uint8_t peer[32]; uint32_t sent; } Session;

typedef struct {
    uint8_t priv[32], pub[32];
    uint32_t reg_id;
    Session *sessions;
    size_t count;
} Client;

/* ---- buffers and text ---------------------------------------------------------------------- */

static Buf none(void) { Buf b = { NULL, 0 }; return b; }

static Buf copy(const void *p, size_t n)
{
    Buf b = { malloc(n ? n : 1), n };
    memcpy(b.ptr, p, n);
    return b;
}

static Buf fail(Buf *err, const char *msg) { *err = copy(msg, strlen(msg)); return none(); }

static char *cstr(const uint8_t *p, size_t n)
{
    char *s = malloc(n + 1);
    memcpy(s, p, n);
    s[n] = 0;
    return s;
}

typedef struct { char *s; size_t len, cap; } Text;

static void put(Text *t, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (t->len + n + 1 > t->cap) {
        t->cap = (t->len + n + 1) * 2;
        t->s = realloc(t->s, t->cap);
    }
    va_start(ap, fmt);
    vsnprintf(t->s + t->len, n + 1, fmt, ap);
    va_end(ap);
    t->len += n;
}

static Buf take(Text *t) { Buf b = { (uint8_t *)t->s, t->len }; return b; }

static char *b64(const uint8_t *p, size_t n)
{
    char *s = malloc(4 * ((n + 2) / 3) + 1);
    EVP_EncodeBlock((unsigned char *)s, p, (int)n);
    return s;
}

static uint8_t *unb64(const char *s, size_t n, size_t *out)
{
    if (n == 0 || n % 4) return NULL;
    uint8_t *p = malloc(n / 4 * 3 + 1);
    int r = EVP_DecodeBlock(p, (const unsigned char *)s, (int)n);
    if (r < 0) { free(p); return NULL; }
    *out = (size_t)r - (s[n - 1] == '=') - (s[n - 2] == '=');
    return p;
}

static char *random_b64(size_t n)
{
    uint8_t buf[64];
    RAND_bytes(buf, (int)n);
    return b64(buf, n);
}

/* The string value of "name" in a JSON object, with \uXXXX (ASCII) and simple escapes undone. */
static char *json_string(const char *json, const char *name)
{
    char key[64];
    snprintf(key, sizeof key, "\"%s\"", name);
    const char *p = strstr(json, key);
    if (!p) return NULL;
    p += strlen(key);
    while (*p == ' ' || *p == ':' || *p == '\t' || *p == '\n' || *p == '\r') p++;
    if (*p++ != '"') return NULL;
    char *out = malloc(strlen(p) + 1), *o = out;
    while (*p && *p != '"') {
        if (*p != '\\') { *o++ = *p++; continue; }
        p++;
        if (*p == 'u') {
            unsigned v;
            if (sscanf(p + 1, "%4x", &v) != 1 || v > 0x7f) { free(out); return NULL; }
            *o++ = (char)v;
            p += 5;
        } else {
            *o++ = *p == 'n' ? '\n' : *p;
            p++;
        }
    }
    *o = 0;
    return out;
}

/* ---- crypto -------------------------------------------------------------------------------- */

static int keypair(uint8_t priv[32], uint8_t pub[32])
{
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_id(EVP_PKEY_X25519, NULL);
    EVP_PKEY *k = NULL;
    size_t a = 32, b = 32;
    int ok = ctx && EVP_PKEY_keygen_init(ctx) > 0 && EVP_PKEY_keygen(ctx, &k) > 0
             && EVP_PKEY_get_raw_private_key(k, priv, &a) > 0 && EVP_PKEY_get_raw_public_key(k, pub, &b) > 0;
    EVP_PKEY_free(k);
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

/* key = SHA-256(X25519(priv, peer) | ephemeral public | recipient public) */
static int seal_key(const uint8_t priv[32], const uint8_t peer[32], const uint8_t eph[32],
                    const uint8_t recipient[32], uint8_t key[32])
{
    EVP_PKEY *a = EVP_PKEY_new_raw_private_key(EVP_PKEY_X25519, NULL, priv, 32);
    EVP_PKEY *b = EVP_PKEY_new_raw_public_key(EVP_PKEY_X25519, NULL, peer, 32);
    EVP_PKEY_CTX *ctx = a ? EVP_PKEY_CTX_new(a, NULL) : NULL;
    uint8_t material[96];
    size_t n = 32;
    int ok = a && b && ctx && EVP_PKEY_derive_init(ctx) > 0 && EVP_PKEY_derive_set_peer(ctx, b) > 0
             && EVP_PKEY_derive(ctx, material, &n) > 0 && n == 32;
    memcpy(material + 32, eph, 32);
    memcpy(material + 64, recipient, 32);
    ok = ok && EVP_Digest(material, sizeof material, key, NULL, EVP_sha256(), NULL) > 0;
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(a);
    EVP_PKEY_free(b);
    return ok;
}

static int gcm(int enc, const uint8_t key[32], const uint8_t iv[12], const uint8_t *in, int n,
               uint8_t *out, uint8_t tag[16])
{
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    int len = 0, fin = 0;
    int ok = c && EVP_CipherInit_ex(c, EVP_aes_256_gcm(), NULL, key, iv, enc) > 0
             && (enc || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, 16, tag) > 0)
             && EVP_CipherUpdate(c, out, &len, in, n) > 0
             && EVP_CipherFinal_ex(c, out + len, &fin) > 0
             && (!enc || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, 16, tag) > 0);
    EVP_CIPHER_CTX_free(c);
    return ok;
}

static Session *find(Client *c, const char *addr)
{
    for (size_t i = 0; i < c->count; i++)
        if (strcmp(c->sessions[i].addr, addr) == 0) return &c->sessions[i];
    return NULL;
}

static Session *add_session(Client *c, const char *addr)
{
    c->sessions = realloc(c->sessions, (c->count + 1) * sizeof(Session));
    Session *s = &c->sessions[c->count++];
    s->addr = strdup(addr);
    s->sent = 0;
    return s;
}

/* ---- the exported functions ---------------------------------------------------------------- */

void *signal_client_new(void)
{
    Client *c = calloc(1, sizeof(Client));
    if (!keypair(c->priv, c->pub)) { free(c); return NULL; }
    RAND_bytes((uint8_t *)&c->reg_id, sizeof c->reg_id);
    c->reg_id = c->reg_id % 16380 + 1;
    return c;
}

void signal_client_free(void *client)
{
    Client *c = client;
    if (!c) return;
    for (size_t i = 0; i < c->count; i++) free(c->sessions[i].addr);
    free(c->sessions);
    free(c);
}

void signal_buf_free(Buf buf) { free(buf.ptr); }

uint32_t signal_registration_id(void *client) { return ((Client *)client)->reg_id; }

/* State: "CXS1", registration id, private key, public key, session count, then for each session
 * the address length, the address, the peer key and the count of messages sent. */
Buf signal_export_state(void *client, Buf *err)
{
    Client *c = client;
    size_t n = 4 + 4 + 64 + 4;
    for (size_t i = 0; i < c->count; i++) n += 4 + strlen(c->sessions[i].addr) + 32 + 4;
    uint8_t *p = malloc(n), *o = p;
    uint32_t count = (uint32_t)c->count;
    memcpy(o, "CXS1", 4); o += 4;
    memcpy(o, &c->reg_id, 4); o += 4;
    memcpy(o, c->priv, 32); o += 32;
    memcpy(o, c->pub, 32); o += 32;
    memcpy(o, &count, 4); o += 4;
    for (size_t i = 0; i < c->count; i++) {
        uint32_t len = (uint32_t)strlen(c->sessions[i].addr);
        memcpy(o, &len, 4); o += 4;
        memcpy(o, c->sessions[i].addr, len); o += len;
        memcpy(o, c->sessions[i].peer, 32); o += 32;
        memcpy(o, &c->sessions[i].sent, 4); o += 4;
    }
    *err = none();
    Buf b = { p, n };
    return b;
}

void *signal_client_from_state(const uint8_t *state, size_t len, Buf *err)
{
    *err = none();
    const uint8_t *p = state, *end = state + len;
    uint32_t count;
    if (len < 76 || memcmp(p, "CXS1", 4) != 0) { fail(err, "from_state: not a saved client state"); return NULL; }
    Client *c = calloc(1, sizeof(Client));
    memcpy(&c->reg_id, p + 4, 4);
    memcpy(c->priv, p + 8, 32);
    memcpy(c->pub, p + 40, 32);
    memcpy(&count, p + 72, 4);
    p += 76;
    for (uint32_t i = 0; i < count; i++) {
        uint32_t alen;
        if (end - p < 4) goto bad;
        memcpy(&alen, p, 4); p += 4;
        if ((size_t)(end - p) < (size_t)alen + 36) goto bad;
        char *addr = cstr(p, alen);
        Session *s = add_session(c, addr);
        free(addr);
        p += alen;
        memcpy(s->peer, p, 32); p += 32;
        memcpy(&s->sent, p, 4); p += 4;
    }
    return c;
bad:
    signal_client_free(c);
    fail(err, "from_state: the saved client state is cut short");
    return NULL;
}

static void put_pre_keys(Text *t, uint32_t start, uint32_t count)
{
    put(t, "[");
    for (uint32_t i = 0; i < count; i++) {
        char *k = random_b64(32);
        put(t, "%s{\"id\":%u,\"publicKey\":\"%s\"}", i ? "," : "", start + i, k);
        free(k);
    }
    put(t, "]");
}

Buf signal_register(void *client, const uint8_t *device_id, size_t device_id_len, uint32_t signed_pre_key_id,
                    uint32_t kyber_pre_key_id, uint32_t one_time_start_id, uint32_t one_time_count,
                    double now_ms, Buf *err)
{
    (void)now_ms;
    Client *c = client;
    Text t = { 0 };
    char *identity = b64(c->pub, 32), *spk = random_b64(32), *spk_sig = random_b64(64);
    char *kyber = random_b64(32), *kyber_sig = random_b64(64);
    put(&t, "{\"deviceId\":\"");
    for (size_t i = 0; i < device_id_len; i++) {
        char ch = (char)device_id[i];
        if (ch == '"' || ch == '\\') put(&t, "\\%c", ch);
        else if ((unsigned char)ch < 0x20) put(&t, "\\u%04x", ch);
        else put(&t, "%c", ch);
    }
    put(&t, "\",\"registrationId\":%u,\"identityKey\":\"%s\",\"signedPreKeyId\":%u,\"signedPreKeyPublic\":\"%s\","
            "\"signedPreKeySignature\":\"%s\",\"kyberPreKeyId\":%u,\"kyberPreKeyPublic\":\"%s\","
            "\"kyberPreKeySignature\":\"%s\",\"preKeys\":",
        c->reg_id, identity, signed_pre_key_id, spk, spk_sig, kyber_pre_key_id, kyber, kyber_sig);
    put_pre_keys(&t, one_time_start_id, one_time_count);
    put(&t, "}");
    free(identity); free(spk); free(spk_sig); free(kyber); free(kyber_sig);
    *err = none();
    return take(&t);
}

Buf signal_generate_one_time_pre_keys(void *client, uint32_t start_id, uint32_t count, Buf *err)
{
    (void)client;
    Text t = { 0 };
    put_pre_keys(&t, start_id, count);
    *err = none();
    return take(&t);
}

Buf signal_ensure_session(void *client, const uint8_t *addr, size_t addr_len, const uint8_t *bundle,
                          size_t bundle_len, double now_ms, Buf *err)
{
    (void)now_ms;
    Client *c = client;
    char *json = cstr(bundle, bundle_len), *a = cstr(addr, addr_len);
    char *key = json_string(json, "identityKey");
    size_t n = 0;
    uint8_t *peer = key ? unb64(key, strlen(key), &n) : NULL;
    Buf result = none();
    *err = none();
    if (!peer || n != 32) {
        fail(err, "ensure_session: the bundle has no usable identityKey");
    } else {
        Session *s = find(c, a);
        if (!s) s = add_session(c, a);
        else if (memcmp(s->peer, peer, 32) != 0) s->sent = 0;
        memcpy(s->peer, peer, 32);
    }
    free(peer); free(key); free(json); free(a);
    return result;
}

/* Sealed: ephemeral public key (32) | nonce (12) | tag (16) | ciphertext. */
Buf signal_encrypt(void *client, const uint8_t *addr, size_t addr_len, const uint8_t *plaintext,
                   size_t plaintext_len, double now_ms, Buf *err)
{
    (void)now_ms;
    Client *c = client;
    char *a = cstr(addr, addr_len);
    Session *s = find(c, a);
    free(a);
    *err = none();
    if (!s) return fail(err, "encrypt: no session for that address");

    uint8_t eph_priv[32], key[32];
    uint8_t *sealed = malloc(60 + plaintext_len + 1);
    int ok = keypair(eph_priv, sealed) && RAND_bytes(sealed + 32, 12) > 0
             && seal_key(eph_priv, s->peer, sealed, s->peer, key)
             && gcm(1, key, sealed + 32, plaintext, (int)plaintext_len, sealed + 60, sealed + 44);
    if (!ok) { free(sealed); return fail(err, "encrypt: sealing failed"); }

    char *body = b64(sealed, 60 + plaintext_len);
    Text t = { 0 };
    put(&t, "{\"ciphertextType\":%d,\"ciphertext\":\"%s\"}", s->sent == 0 ? 3 : 2, body);
    s->sent++;
    free(body);
    free(sealed);
    return take(&t);
}

Buf signal_decrypt(void *client, const uint8_t *addr, size_t addr_len, uint8_t ciphertext_type,
                   const uint8_t *ciphertext, size_t ciphertext_len, Buf *err)
{
    (void)addr; (void)addr_len; (void)ciphertext_type;
    Client *c = client;
    size_t n = 0;
    uint8_t *sealed = unb64((const char *)ciphertext, ciphertext_len, &n);
    uint8_t key[32];
    *err = none();
    if (!sealed || n < 60) { free(sealed); return fail(err, "decrypt: not a sealed message"); }
    uint8_t *plain = malloc(n - 60 + 1);
    int ok = seal_key(c->priv, sealed, sealed, c->pub, key)
             && gcm(0, key, sealed + 32, sealed + 60, (int)(n - 60), plain, sealed + 44);
    Buf result = ok ? copy(plain, n - 60) : fail(err, "decrypt: the message was not sealed to this identity");
    free(plain);
    free(sealed);
    return result;
}
