APP := src/windows-printer/Q_Billz_Printer_Bridge
TESTS := src/windows-printer/Q_Billz_Printer_Bridge.Tests
WINSPOOL := stubs/winspool/libwinspool.drv.so
STUBS := LD_LIBRARY_PATH=$(CURDIR)/stubs/winspool PATH=$(CURDIR)/stubs:$$PATH

.PHONY: build test run

$(WINSPOOL): stubs/winspool/winspool.c
	gcc -shared -fPIC -O2 -o $@ $< -lcups

build: $(WINSPOOL)
	dotnet build $(TESTS)

# The tests' Windows printer: a raw CUPS queue that hands each job to 127.0.0.1:9199.
test: build
	lpadmin -p QBillzTest -E -v socket://127.0.0.1:9199
	cancel -a QBillzTest; cupsenable QBillzTest
	home=$$(mktemp -d) && HOME=$$home DOTNET_CLI_HOME=$$HOME DOTNET_NOLOGO=1 $(STUBS) xvfb-run -a dotnet test --no-build $(TESTS); status=$$?; rm -rf $$home; exit $$status

run: $(WINSPOOL)
	dotnet build $(APP)
	$(STUBS) mono $(APP)/bin/Debug/net48/Q_Billz_Printer_Bridge.exe $(ARGS)
