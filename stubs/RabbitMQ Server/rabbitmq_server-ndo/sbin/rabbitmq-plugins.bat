#!/bin/bash
# Stand-in for the RabbitMQ Server for Windows' rabbitmq-plugins.bat: hands on to Debian's rabbitmq-plugins.
exec rabbitmq-plugins "$@"
