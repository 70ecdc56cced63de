:; # Renders a report into a PDF: GeneratePdf.bat REPORT_FILE OUTPUT_PDF, from input.xml beside
:; # this script. Lines starting with ":;" run under sh (Mono, through AutoRunScript); cmd skips
:; # them as labels and runs the lines after them.
:; exec mono "$(dirname "$0")/../../JasperRenderer.exe" "$1" "$(dirname "$0")/input.xml" "$2"
@echo off
"%~dp0..\..\JasperRenderer.exe" %1 "%~dp0input.xml" %2
