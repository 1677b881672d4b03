# Builds everything into build/: the native stand-ins with gcc, then the solution (the library, the
# local server, the ASCOM stand-in, the mount and control-panel stand-ins, the example and the tests).
# `make test` then runs the tests under Xvfb, with the pseudo-terminal fix preloaded and a home
# folder of their own (build/home), so their settings and logs stay apart from the user's.
BUILD := build
XUNIT := $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

all: $(BUILD)/libole32.so $(BUILD)/liboleaut32.so $(BUILD)/libptyfix.so
	dotnet build BELLELIX.slnx

$(BUILD)/libole32.so $(BUILD)/liboleaut32.so: stubs/ole32/ole32.c
	mkdir -p $(BUILD)
	gcc -shared -fPIC -o $@ $<

$(BUILD)/libptyfix.so: stubs/ptyfix/ptyfix.c
	mkdir -p $(BUILD)
	gcc -shared -fPIC -o $@ $< -ldl

test: all
	rm -rf $(BUILD)/home && mkdir -p $(BUILD)/home
	xvfb-run -a env HOME=$(CURDIR)/$(BUILD)/home LD_PRELOAD=$(CURDIR)/$(BUILD)/libptyfix.so mono $(XUNIT) $(BUILD)/BELLELIX.Tests.dll

.PHONY: all test
