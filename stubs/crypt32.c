/* Stand-in for Windows DPAPI on Linux: crypt32.dll's CryptProtectData and CryptUnprotectData, and
 * kernel32.dll's LocalFree, built into libcrypt32.so beside the assembly that calls them.
 * Data is sealed with AES-256-GCM under a key derived by HMAC-SHA256 from the caller's entropy and
 * a random per-user secret, made once in ~/.ralrolor-dpapi-secret. Sealed data is
 * nonce (12 bytes) | ciphertext | tag (16 bytes); whatever does not unseal is refused. */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

typedef struct { int length; unsigned char *data; } Blob;

enum { SECRET = 32, NONCE = 12, TAG = 16 };

static int read_secret(const char *path, unsigned char *secret) {
  int fd = open(path, O_RDONLY), ok = fd >= 0 && read(fd, secret, SECRET) == SECRET;
  if (fd >= 0) close(fd);
  return ok;
}

/* The secret file is created exclusively, so two processes starting at once share one secret. */
static int derive_key(const Blob *entropy, unsigned char *key) {
  const char *home = getenv("HOME");
  char path[4096];
  unsigned char secret[SECRET];
  unsigned int length = 0;
  if (!home || snprintf(path, sizeof path, "%s/.ralrolor-dpapi-secret", home) >= (int)sizeof path) return 0;
  if (!read_secret(path, secret)) {
    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd >= 0) {
      int ok = RAND_bytes(secret, SECRET) == 1 && write(fd, secret, SECRET) == SECRET;
      close(fd);
      if (!ok) { unlink(path); return 0; }
    } else if (errno != EEXIST || !read_secret(path, secret)) return 0;
  }
  int ok = HMAC(EVP_sha256(), secret, SECRET, entropy && entropy->data ? entropy->data : (const unsigned char *)"",
                entropy && entropy->data ? (size_t)entropy->length : 0, key, &length) != NULL && length == 32;
  OPENSSL_cleanse(secret, SECRET);
  return ok;
}

/* Runs AES-256-GCM one way; on success out holds length bytes of output. */
static int seal(int encrypt, const unsigned char *key, const unsigned char *nonce, const unsigned char *in, int length,
                unsigned char *out, unsigned char *tag) {
  EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
  int written = 0, last = 0;
  int ok = ctx && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1 &&
           (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG, tag) == 1) &&
           (length == 0 || EVP_CipherUpdate(ctx, out, &written, in, length) == 1) &&
           EVP_CipherFinal_ex(ctx, out + written, &last) == 1 &&
           (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG, tag) == 1);
  EVP_CIPHER_CTX_free(ctx);
  return ok && written + last == length;
}

int CryptProtectData(Blob *input, const void *description, Blob *entropy, void *reserved, void *prompt, int flags, Blob *output) {
  unsigned char key[32];
  output->length = 0; output->data = NULL;
  if (!input || input->length < 0 || !derive_key(entropy, key)) return 0;
  unsigned char *sealed = malloc((size_t)input->length + NONCE + TAG);
  int ok = sealed && RAND_bytes(sealed, NONCE) == 1 &&
           seal(1, key, sealed, input->data, input->length, sealed + NONCE, sealed + NONCE + input->length);
  OPENSSL_cleanse(key, sizeof key);
  if (!ok) { free(sealed); return 0; }
  output->length = input->length + NONCE + TAG; output->data = sealed;
  return 1;
}

int CryptUnprotectData(Blob *input, void **description, Blob *entropy, void *reserved, void *prompt, int flags, Blob *output) {
  unsigned char key[32];
  output->length = 0; output->data = NULL;
  if (description) *description = NULL;
  if (!input || input->length < NONCE + TAG || !derive_key(entropy, key)) return 0;
  int length = input->length - NONCE - TAG;
  unsigned char *plain = malloc(length ? (size_t)length : 1);
  int ok = plain && seal(0, key, input->data, input->data + NONCE, length, plain, input->data + NONCE + length);
  OPENSSL_cleanse(key, sizeof key);
  if (!ok) { free(plain); return 0; }
  output->length = length; output->data = plain;
  return 1;
}

void *LocalFree(void *memory) {
  free(memory);
  return NULL;
}
