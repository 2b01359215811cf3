#!/bin/sh
: Stand-in for the start file of the executor service that the product installs. It runs ExecutorServiceStandIn.exe beside it with all arguments: under sh through mono, under cmd directly.
:; exec mono "$(dirname "$0")/ExecutorServiceStandIn.exe" "$@"
@"%~dp0ExecutorServiceStandIn.exe" %*
