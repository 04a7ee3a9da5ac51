# Mono finds the stand-in (stubs/) for ole32 and the COM server only through LD_LIBRARY_PATH.
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)

stubs/libole32.so: stubs/wmonitorx.c
	cc -shared -fPIC -o $@ $< -lpthread

test: stubs/libole32.so
	dotnet test tests

run: stubs/libole32.so
	dotnet build example
	mono example/bin/Debug/net48/example.exe

.PHONY: test run
