# Builds the stand-in libraries in stubs/ and every project of czsmcap.slnx; `make test` also
# runs the tests, with the serial stand-in preloaded.
STUBS = stubs/win32/libczsmwin32.so stubs/serial/libptyioctl.so

all: $(STUBS)
	dotnet build czsmcap.slnx

test: all
	LD_PRELOAD=$(CURDIR)/stubs/serial/libptyioctl.so dotnet test czsmcap.slnx --no-build

stubs/win32/libczsmwin32.so: stubs/win32/czsmwin32.c
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lX11

stubs/serial/libptyioctl.so: stubs/serial/ptyioctl.c
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

.PHONY: all test
