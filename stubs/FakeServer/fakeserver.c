/*
 * Stand-in for the native FakeServer.dll that src/FakeServer.cs calls through DllImport; the real
 * library is not in this repo. Written from those callers: it listens on a TCP port, plain or TLS
 * with a PKCS#12 (.pfx) certificate, reads one HTTP request a connection, hands it to the managed
 * callback and writes back the reply bytes that the callback returns. The build compiles it with gcc
 * into the output folder as FakeServer.dll.so, the name under which .NET on Linux finds FakeServer.dll.
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <openssl/pkcs12.h>
#include <openssl/ssl.h>

typedef int (*RequestCallback)(void *request, int requestLength, void **reply, int *replyLength);

static RequestCallback callback;
static char *port, *certPath, *certPassword;
static int secure;
static int listener = -1;
static pthread_t acceptThread;
static SSL_CTX *context;

/* Keeps the callback and copies of the settings for the next StartServer. */
int InitServer(RequestCallback pfnRequestCallback, const char *pbPortNum, int fSecure, const char *pbCertPath, const char *pbCertPwd)
{
	free(port);
	free(certPath);
	free(certPassword);
	callback = pfnRequestCallback;
	port = strdup(pbPortNum ? pbPortNum : "");
	secure = fSecure;
	certPath = strdup(pbCertPath ? pbCertPath : "");
	certPassword = strdup(pbCertPwd ? pbCertPwd : "");
	return 0;
}

/* Loads the .pfx file with its password into a TLS server context; NULL when that fails. */
static SSL_CTX *LoadCertificate(void)
{
	FILE *file = fopen(certPath, "rb");
	PKCS12 *pfx = file ? d2i_PKCS12_fp(file, NULL) : NULL;
	EVP_PKEY *key = NULL;
	X509 *certificate = NULL;
	STACK_OF(X509) *chain = NULL;
	SSL_CTX *result = NULL;
	if (file)
		fclose(file);
	if (pfx && PKCS12_parse(pfx, certPassword, &key, &certificate, &chain) && key && certificate)
	{
		result = SSL_CTX_new(TLS_server_method());
		if (result && !SSL_CTX_use_cert_and_key(result, certificate, key, chain, 1))
		{
			SSL_CTX_free(result);
			result = NULL;
		}
	}
	EVP_PKEY_free(key);
	X509_free(certificate);
	sk_X509_pop_free(chain, X509_free);
	PKCS12_free(pfx);
	return result;
}

/* The value of the Content-Length header among the header's lines, or 0. */
static long ContentLength(const char *header, const char *end)
{
	while (header < end)
	{
		if (0 == strncasecmp(header, "Content-Length:", 15))
			return strtol(header + 15, NULL, 10);
		header = memchr(header, '\n', end - header);
		if (!header)
			break;
		header++;
	}
	return 0;
}

/* Reads one request from the connection, passes it to the callback and sends the reply back. */
static void Serve(int client)
{
	SSL *ssl = NULL;
	char *request = NULL, *headerEnd = NULL;
	size_t length = 0, size = 0, wanted = 0;
	void *reply = NULL;
	int replyLength = 0, sent = 0, n;
	if (context)
	{
		ssl = SSL_new(context);
		SSL_set_fd(ssl, client);
		if (1 != SSL_accept(ssl))
			goto done;
	}
	while (!headerEnd || length < wanted)
	{
		if (length + 1 >= size)
			request = realloc(request, size = size ? 2 * size : 4096);
		n = ssl ? SSL_read(ssl, request + length, size - length - 1) : recv(client, request + length, size - length - 1, 0);
		if (n <= 0)
			break;
		length += n;
		request[length] = 0;
		if (!headerEnd && (headerEnd = strstr(request, "\r\n\r\n")))
		{
			long body = ContentLength(request, headerEnd);
			wanted = headerEnd + 4 - request + (body > 0 ? body : 0);
		}
	}
	if (headerEnd && length > wanted)
		length = wanted;
	if (0 == length)
		goto done;
	callback(request, (int)length, &reply, &replyLength);
	while (reply && sent < replyLength)
	{
		n = ssl ? SSL_write(ssl, (char *)reply + sent, replyLength - sent) : send(client, (char *)reply + sent, replyLength - sent, MSG_NOSIGNAL);
		if (n <= 0)
			break;
		sent += n;
	}
	free(reply);
done:
	if (ssl)
	{
		SSL_shutdown(ssl);
		SSL_free(ssl);
	}
	free(request);
	close(client);
}

/* Serves the connections one after another until the listening socket is shut down. */
static void *AcceptConnections(void *unused)
{
	for (;;)
	{
		int client = accept(listener, NULL, NULL);
		if (client >= 0)
			Serve(client);
		else if (EINTR != errno && ECONNABORTED != errno)
			return NULL;
	}
}

/* Closes the listening socket and drops the TLS context. */
static void CloseListener(void)
{
	close(listener);
	listener = -1;
	SSL_CTX_free(context);
	context = NULL;
}

/* Listens on the port on all addresses and serves from a thread of its own; non-zero when it can't. */
int StartServer(void)
{
	struct sockaddr_in address = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_ANY) };
	int reuse = 1;
	if (listener >= 0 || (secure && !(context = LoadCertificate())))
		return 1;
	address.sin_port = htons((unsigned short)atoi(port));
	listener = socket(AF_INET, SOCK_STREAM, 0);
	setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &reuse, sizeof reuse);
	if (bind(listener, (struct sockaddr *)&address, sizeof address) || listen(listener, SOMAXCONN) || pthread_create(&acceptThread, NULL, AcceptConnections, NULL))
	{
		CloseListener();
		return 1;
	}
	return 0;
}

/* Stops accepting and waits for the thread, so the port is free when it returns. */
int StopServer(void)
{
	if (listener < 0)
		return 1;
	shutdown(listener, SHUT_RDWR);
	pthread_join(acceptThread, NULL);
	CloseListener();
	return 0;
}
